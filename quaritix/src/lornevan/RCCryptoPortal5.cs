/*
 * Decrypts or encrypts a whole file through RCCryptoPortal5Stream with a certificate collection,
 * and also handles an output path equal to the input path. In that case the result goes to a fresh
 * temporary file, and file_utils.safely_move_file moves it over the source once both streams are
 * closed. On any failure the output file is closed and deleted, and the exception is rethrown
 * wrapped, with the method name prefixed to its message.
 */
using System;
using ixvobex;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

namespace lornevan
{
  class RCCryptoPortal5
  {

    /// <summary>
    /// The move runs after finally has closed both streams, and only if Decrypt returned without
    /// throwing, so the source is replaced neither while open nor by a half-written result.
    /// </summary>
    public static void DecryptFile(string inFileName,
                                   string outFileName,
                                   X509Certificate2Collection certColl)
    {
      FileStream fsInFile = null, fsOutFile = null;
      bool b_clone_files = false, move_file_done = false;
      try
      {
        if (inFileName == outFileName)
        {
          outFileName = Path.GetTempFileName();
          b_clone_files = true;
        }
        fsInFile = File.Open(inFileName, FileMode.Open);
        fsOutFile = File.Create(outFileName);

        RCCryptoPortal5Stream pkcs5s = new RCCryptoPortal5Stream();
        pkcs5s.Decrypt(fsInFile, fsOutFile, certColl);
        move_file_done = true;
      }
      catch (Exception e)
      {
        // The output is closed so that it can be deleted, then nulled so finally skips it; with
        // equal paths this deletes only the temp file and leaves the source untouched.
        if (fsOutFile != null)
          fsOutFile.Close();
        File.Delete(outFileName);
        fsOutFile = null;

        throw new Exception("RCCryptoPortal5::DecryptFile #" + e.Message, e);
      }
      finally
      {
        if (fsInFile != null)
          fsInFile.Close();
        if (fsOutFile != null)
          fsOutFile.Close();
      }
      if (move_file_done && b_clone_files)
      {
        file_utils.safely_move_file(outFileName, inFileName);
      }
    }

    public static void EncryptFile(string inFileName,
                                   string outFileName,
                                   X509Certificate2Collection certColl,
                                   string st_alg_oid)
    {
      FileStream fsInFile = null, fsOutFile = null;
      try
      {
        bool inp_is_outp = false;
        if (inFileName == outFileName)
        {
          outFileName = Path.GetTempFileName();
          inp_is_outp = true;
        }

        
        fsInFile = File.Open(inFileName, FileMode.Open);

        fsOutFile = File.Create(outFileName);

        RCCryptoPortal5Stream pkcs5s = new RCCryptoPortal5Stream();
        
        pkcs5s.Encrypt(certColl, fsInFile, fsOutFile, st_alg_oid);
        // Here the streams are closed inside try so the move can run there; if the move throws,
        // the catch deletes the temp file.
        if (inp_is_outp)
        {
          if (fsInFile != null)
          {
            fsInFile.Close();
            fsInFile = null;
          }
          if (fsOutFile != null)
          {
            fsOutFile.Close();
            fsOutFile = null;
          }
          // The source is replaced only by a whole copy of the result, so a failed move keeps it.
          file_utils.safely_move_file(outFileName, inFileName);
        }
      }
      catch (Exception e)
      {
        if (fsOutFile != null)
          fsOutFile.Close();
        File.Delete(outFileName);
        fsOutFile = null;
        throw new Exception("RCCryptoPortal5::EncryptFile #" + e.Message, e);
      }
      finally
      {
        if (fsInFile != null)
          fsInFile.Close();
        if (fsOutFile != null)
          fsOutFile.Close();
      }
    }

  }
}
