/*
 * Gives managed code access to a native signing and encryption library. Private P/Invoke
 * declarations bind its exports, and public instance methods either pass arguments straight
 * through or chain several native calls around unmanaged buffers they allocate and free.
 * DeCryptFile reads a sender ID from the file, extracts a key for that ID from a directory, then
 * decrypts with that key. EnCryptFileEx extracts the recipient's key the same way before
 * encrypting. Statuses come back as int, with 0 meaning success, and VerbaErrText turns one into a
 * Russian message. The class keeps no fields, so pairing the init and done calls is left to the
 * caller.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.InteropServices;

namespace BrateTor
{
  public class VerbaOw
  {
    /// <summary>
    /// Unlike the declarations below, this one sets neither CharSet nor SetLastError, so the path
    /// is marshaled as ANSI by default and no last-error value is kept; the native side hands back
    /// a count and a pointer through the two out parameters.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "check_file_sign")]
    static extern short checkFileCA(string fileIn,
                                        out byte count,
                                        out IntPtr stat_array);

    /// <summary>
    /// The remaining declarations share one shape. Strings are marshaled as ANSI. ExactSpelling
    /// binds to the entry point name exactly as given, with no A or W suffix probing. SetLastError
    /// keeps the Win32 last error for Marshal.GetLastWin32Error. The trailing A on each managed
    /// name keeps it distinct from the public wrapper that has the same parameters.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "InitKey"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int InitKeyA(string keyDev
                             , string keyId);

    [DllImport("wbotho.dll", EntryPoint = "CryptoInit"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int CryptoInitA(string pathToSecret
                                , string pathToBase);

    [DllImport("wbotho.dll", EntryPoint = "SignInit"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int SignInitA(string pathToSecret
                              , string pathToBase);

    [DllImport("wbotho.dll", EntryPoint = "CryptoDone"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int CryptoDoneA();

    [DllImport("wbotho.dll", EntryPoint = "SignDone"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int SignDoneA();

    /// <summary>
    /// A C# bool is marshaled by default as a 4-byte Win32 BOOL, so flag reaches native code as 0
    /// or 1.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "ResetKeyEx"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int ResetKeyExA(string id
                                , bool flag);

    /// <summary>
    /// sender_id must point to a buffer the caller allocated for the native function to write into;
    /// DeCryptFile supplies 11 bytes and reads them back as a null-terminated ANSI string.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "GetFileSenderID"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int GetFileSenderIDA(string path
                                     , IntPtr sender_id);

    [DllImport("wbotho.dll", EntryPoint = "DeCryptFile"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int DeCryptFileA(string fileIn
                                 , string fileOut
                                 , short abonent);

    /// <summary>
    /// A UInt16 array is blittable, so the native side gets a pointer to its first element;
    /// EnCryptFile builds this array.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "EnCryptFile"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int EnCryptFileA(string fileIn
                                 , string fileOut
                                 , UInt16 nodeFrom
                                 , UInt16[] nodeTo
                                 , string ser
                                 );

    /// <summary>
    /// ptr goes over as a pointer to an array of key buffers; EnCryptFileEx passes a one-element
    /// array together with keyq 1.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "EnCryptFileEx"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int EnCryptFileExA(string fileIn
                                   , string fileOut
                                   , string nodeFrom
                                   , IntPtr[] ptr
                                   , UInt16 keyq
                                   , UInt32 flags);

    /// <summary>
    /// pub_key is the buffer that ExtractKeyA filled just before, in DeCryptFile.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "DeCryptFileEx"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int DeCryptFileExA(string fileIn
                                , string fileOut
                                , string To
                                , IntPtr pub_key);

    /// <summary>
    /// ptr must point to caller-allocated memory; DeCryptFile and EnCryptFileEx each allocate 310
    /// bytes ((8 + 292) + 10) for it and free it themselves once the next native call returns.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "ExtractKey"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int ExtractKeyA(string base_dir
                                , string open_key
                                , IntPtr ptr);

    /// <summary>
    /// The char array is converted to ANSI and copied in only, so anything native code writes into
    /// it is not copied back.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "SignFile"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int SignFileA(string fileIn
                              , string fileOut
                              , char[] abonent);

    /// <summary>
    /// Parameter order differs from SignFileA: abonent comes before the output path.
    /// </summary>
    [DllImport("wbotho.dll", EntryPoint = "SignFileSeparate"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int SignFileSeparateA(string fileIn
                                , char[] abonent
                                , string fileOut);

    [DllImport("wbotho.dll", EntryPoint = "DelSign"
                           , SetLastError = true
                           , CharSet = CharSet.Ansi
                           , ExactSpelling = true)]
    static extern int DelSignA(string fileName, int count);

    /// <summary>
    /// This wrapper and the others below, apart from DeCryptFile, EnCryptFile, EnCryptFileEx,
    /// SignFileSeparate and VerbaErrText, forward their arguments and return the native status
    /// unchanged.
    /// </summary>
    public int InitKey(string keyDev
                     , string keyId)
    {
      return InitKeyA(keyDev, keyId);
    }

    public int CryptoInit(string pathToSecret
                        , string pathToBase)
    {
      return CryptoInitA(pathToSecret, pathToBase);
    }

    public int SignInit(string pathToSecret
                      , string pathToBase)
    {
      return SignInitA(pathToSecret, pathToBase);
    }

    public int SignDone()
    {
      return SignDoneA();
    }

    public int CryptoDone()
    {
      return CryptoDoneA();
    }

    public int ResetKeyEx(string id
                        , bool flag)
    {
      return ResetKeyExA(id, flag);
    }

    /// <summary>
    /// Decrypts in three native steps and reports through phaze_code which step it reached. Step 1
    /// reads the sender ID from fileIn. Step 2 extracts the key for that ID from crypt_spr_dir.
    /// Step 3 decrypts into fileOut with full_key_to and that key. On a nonzero status it returns
    /// at once, and phaze_code names the failed step; otherwise it returns the decrypt status with
    /// phaze_code 3.
    /// </summary>
    public int DeCryptFile(string fileIn
                         , string fileOut
                         , string full_key_to
                         , string crypt_spr_dir
                         , out int phaze_code)
    {
      phaze_code = 1;
      // 11-byte unmanaged buffer for the sender ID; each of the three returns below frees it.
      IntPtr ptr = Marshal.AllocHGlobal(11);
      int retCode = GetFileSenderIDA(fileIn, ptr);
      if (retCode != 0)
      {
        Marshal.FreeHGlobal(ptr);
        return retCode;
      }
      // Reads up to the first zero byte, so the native side must terminate the ID within the 11
      // bytes.
      string from = Marshal.PtrToStringAnsi(ptr);
      phaze_code = 2;
      // Second unmanaged buffer, 310 bytes, receives the extracted key and is passed as-is to
      // DeCryptFileExA.
      IntPtr key_ptr = Marshal.AllocHGlobal((8 + 292) + 10);
      retCode = ExtractKeyA(crypt_spr_dir
                             , from
                             , key_ptr);
      // Both buffers are allocated at this point, so both are freed before the extraction status
      // is returned.
      if (retCode != 0)
      {
        Marshal.FreeHGlobal(ptr);
        Marshal.FreeHGlobal(key_ptr);
        return retCode;
      }
      phaze_code = 3;
      retCode = DeCryptFileExA(fileIn, fileOut, full_key_to, key_ptr);

      // Freed only after the native call that receives key_ptr has returned, whatever status it
      // gave.
      Marshal.FreeHGlobal(ptr);
      Marshal.FreeHGlobal(key_ptr);
      return retCode;

    }

    /// <summary>
    /// Puts the single recipient into a two-element array: nodeTo fills slot 0 and slot 1 keeps its
    /// default 0, so nodeTo 15 gives {15, 0}.
    /// </summary>
    public int EnCryptFile(string fileIn
                         , string fileOut
                         , UInt16 nodeFrom
                         , UInt16 nodeTo
                         , string ser
                         )
    {
      UInt16[] nodeTo_arr = new UInt16[2];
      nodeTo_arr[0] = nodeTo;
      return EnCryptFileA(fileIn, fileOut, nodeFrom, nodeTo_arr, ser);
    }

    /// <summary>
    /// Extracts the key for ToFull from crypt_spr_dir, then encrypts fileIn into fileOut with
    /// sender FromFull and that one key. is_extract_error is true only when extraction fails,
    /// because both steps report through the same return value and the flag lets a caller tell them
    /// apart.
    /// </summary>
    public int EnCryptFileEx(string fileIn
                           , string fileOut
                           , string FromFull
                           , string ToFull
                           , string crypt_spr_dir
                           , out bool is_extract_error)
    {
      is_extract_error = false;
      // Same 310-byte size that DeCryptFile uses for ExtractKeyA output; freed on both return
      // paths.
      IntPtr ptr = Marshal.AllocHGlobal((8 + 292) + 10);
      int retCode = ExtractKeyA(crypt_spr_dir
                             , ToFull
                             , ptr);
      if (retCode != 0)
      {
        Marshal.FreeHGlobal(ptr);
        is_extract_error = true;
        return retCode;
      }
      // Each string gets an explicit NUL on top of the terminator the ANSI marshaler adds, so
      // native code sees two zero bytes at the end.
      fileIn += "\0";
      fileOut += "\0";
      FromFull += "\0";

      // One key, matching the one-element pointer array, and flags left at 0.
      UInt16 uKeyQ = 1;
      UInt32 flags = 0;
      IntPtr[] tmpPtrs = new IntPtr[1];
      tmpPtrs[0] = ptr;
      retCode = EnCryptFileExA(fileIn, fileOut, FromFull, tmpPtrs, uKeyQ, flags);
      Marshal.FreeHGlobal(ptr);
      return retCode;
    }

    public int SignFile(string fileIn
                        , string fileOut
                        , char[] abonent)
    {
      return SignFileA(fileIn, fileOut, abonent);
    }

    /// <summary>
    /// Writes the signature to fileIn + ".ca", so report.xml gives report.xml.ca. Any old file at
    /// that path is deleted first, and File.Delete does nothing when the file is absent. Any
    /// SystemException from the delete, such as IOException or UnauthorizedAccessException, is
    /// turned into status 9001 instead of reaching the caller.
    /// </summary>
    public int SignFileSeparate(string fileIn
                        , char[] abonent)
    {
      string fileOut = fileIn + ".ca";
      try
      {
        File.Delete(fileOut);
      }
      catch (SystemException)
      {
        return 9001;
      }
      // Arguments are reordered here to match the native order, with abonent before the output
      // path.
      return SignFileSeparateA(fileIn, abonent, fileOut);
    }

    public int DelSign(string fileName, int count)
    {
      return DelSignA(fileName, count);
    }

    /// <summary>
    /// Builds "Ошибка &lt;code&gt; : " followed by a Russian description of the code. Any code
    /// without its own case, negative values included, gets the generic default text. For example,
    /// 9001 yields the prefix plus the message about failing to delete the previous signature file,
    /// and 0 yields just "Ошибка 0 : ".
    /// </summary>
    public string VerbaErrText(int errcode)
    {
      string prefix = "Ошибка " + errcode + " : ";
      string s;
      switch (errcode)
      {
        case 0:
          s = "";
          break;
        case 1:
          s = "Не хватает динамической памяти";
          break;
        case 2:
          s = "Сбой криптографической функции или искажение тела библиотеки";
          break;
        case 3:
          s = "Ошибка датчика случайных чисел";
          break;
        case 4:
          s = "Не совпадает имитовставка - файл (блок памяти) искажён";
          break;
        case 6:
          s = "Ключ не найден (или искажён)";
          break;
        case 7:
          s = "Ошибка параметра обращения к функции";
          break;
        case 8:
          s = "Ошибка инициализации";
          break;
        case 10:
          s = "Содержимое данных не соответствует заданному";
          break;
        case 21:
          s = "Ошибка открытия входного файла";
          break;
        case 22:
          s = "Ошибка открытия выходного файла";
          break;
        case 23:
          s = "Ошибка записи файла";
          break;
        case 25:
          s = "Ошибка переименования файла";
          break;
        case 26:
          s = "Неверная (например, нулевая) длина файла";
          break;
        case 27:
          s = "Несовпадение контрольной суммы зашифрованных данных";
          break;
        case 29:
          s = "Попытка расшифровать незашифрованные данные";
          break;
        case 30:
          s = "Попытка проверить КА на данных, не содержащих КА";
          break;
        case 31:
          s = "Ошибка смещения файлового указателя";
          break;
        case 32:
          s = "Ошибка закрытия файла";
          break;
        case 33:
          s = "Ошибка удаления файла";
          break;
        case 34:
          s = "Ошибка при чтении GK";
          break;
        case 35:
          s = "Ошибка при чтении KC";
          break;
        case 36:
          s = "Ошибка при обращении к сменному ключевому устройству";
          break;
        case 37:
          s = "Попытка перезаписи ключа в драйвер ASYNCR";
          break;
        case 38:
          s = "В драйвере ASYNCR нет свободных слотов";
          break;
        case 39:
          s = "Ошибка при загрузке ключа в драйвер ASYNCR";
          break;
        case 101:
          s = "Номер ключа NUM или NUMP не соответствует считанному из датчика случайных чисел";
          break;
        case 102:
          s = "Значение хэш-функции не совпало";
          break;
        case 103:
          s = "Ошибка при открытии файла со справочником открытых ключей";
          break;
        case 104:
          s = "Ошибка при открытии файла с имитовставками";
          break;
        case 105:
          s = "Ошибка чтения UZ";
          break;
        case 106:
          s = "Ошибка чтения CKD или CKDI";
          break;
        case 107:
          s = "Длина файла со справочником не соответствует длине файла с имитовставками";
          break;
        case 108:
          s = "Ошибка чтения файла со справочником открытых ключей";
          break;
        case 110:
          s = "Ошибка чтения файла с имитовставками";
          break;
        case 111:
          s = "Имитовставка неверна";
          break;
        case 112:
          s = "Открытый ключ скомпрометирован";
          break;
        case 113:
          s = "Ошибка при создании каталога";
          break;
        case 114:
          s = "Ошибка при создании файла *.imm, *.imp, или *.spr";
          break;
        case 115:
          s = "В заданном каталоге уже существует файл *.spr";
          break;
        case 116:
          s = "Ошибка записи в файл имитовставок";
          break;
        case 117:
          s = "Указанный открытый ключ отсутствует в справочнике";
          break;
        case 118:
          s = "Неверная длина файла *.imm, *.imp, или *.spr";
          break;
        case 119:
          s = "Ошибка открытия временного файла";
          break;
        case 120:
          s = "Справочник открытых ключей пуст";
          break;
        case 121:
          s = "Заголовок открытого ключа искажён";
          break;
        case 122:
          s = "Справочник открытых ключей не найден";
          break;
        case 123:
          s = "Открытый ключ не является резервным";
          break;
        case 124:
          s = "Заголовок файла с имитовставками искажён";
          break;
        case 126:
          s = "Нет имитовставки на открытый ключ";
          break;
        case 400:
          s = "Ошибка при загрузке библиотеки wbotho.dll";
          break;
        case 401:
          s = "Не удалось получить номер ключа получателя.";
          break;
        case 402:
          s = "Должна быть указана операция над файлом.";
          break;
        case 403:
          s = "Должен быть указан файл.";
          break;
        case 1006:
          s = "КА неверен.";
          break;
        case 0x1001:
          s = "Устройство не подключено или занято";
          break;
        // This status comes from SignFileSeparate's own delete check, not from the native library.
        case 9001:
          s = "При создании внешнего файла подписи не удаётся удалить предыдущий файл.";
          break;
        // Case order has no effect in a switch, so 127 matches here even though it sits after
        // 9001.
        case 127:
          s = "Ошибка при обращении к гибкому диску";
          break;
        default:
          s = "Ошибки при операции. Смотрите протокол.";
          break;
      }
      // The prefix is added after the switch so that every branch shares it, including code 0 with
      // its empty text.
      s = prefix + s;
      return s;
    }
  }

}
