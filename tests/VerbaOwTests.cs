/*
 * Checks the VerbaOw wrapper against real files in a fresh temp directory that holds a keys folder
 * and a public-key folder for two ids. The constructor writes both key files, starts crypto and
 * signing, and loads both keys; Dispose resets the keys and stops both services, so each test
 * starts from the same state. One test runs signing and encryption round trips, and the other pins
 * the numeric failure codes and the texts VerbaErrText gives for them.
 */
using System;
using System.IO;
using BrateTor;
using Xunit;

/// <summary>VerbaOw over the wbotho stand-in (stubs/wbotho.c).</summary>
public class VerbaOwTests : IDisposable
{
	private readonly VerbaOw verba = new VerbaOw();
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own directory and files.
	/// </summary>
	private readonly string dir = TestEnv.NewTempDir();
	private readonly string keys, pubKeys;
	private const string Me = "0001000001", Peer = "0002000001";

	public VerbaOwTests()
	{
		keys = Directory.CreateDirectory(Path.Combine(dir, "keys")).FullName;
		pubKeys = Directory.CreateDirectory(Path.Combine(dir, "spr")).FullName;
		foreach (string id in new[] { Me, Peer })
		{
			// File names follow id + ".key" and id + ".pub"; the tests below that use other ids
			// rely on no such files existing.
			File.WriteAllText(Path.Combine(keys, id + ".key"), "secret " + id);
			File.WriteAllText(Path.Combine(pubKeys, id + ".pub"), "public " + id);
		}
		// Crypto and signing are started before InitKey loads each id, and every call must return
		// 0.
		Assert.Equal(0, verba.CryptoInit(keys, pubKeys));
		Assert.Equal(0, verba.SignInit(keys, pubKeys));
		Assert.Equal(0, verba.InitKey(keys, Me));
		Assert.Equal(0, verba.InitKey(keys, Peer));
	}

	public void Dispose()
	{
		verba.ResetKeyEx(Me, true);
		verba.ResetKeyEx(Peer, true);
		verba.CryptoDone();
		verba.SignDone();
	}

	private string NewFile(string text)
	{
		string path = Path.Combine(dir, Guid.NewGuid().ToString("N"));
		File.WriteAllText(path, text);
		return path;
	}

	[Fact]
	public void SignsEncryptsAndDecryptsFiles()
	{
		string doc = NewFile("документ"), signed = doc + ".sig";
		Assert.Equal(0, verba.SignFile(doc, signed, Me.ToCharArray()));
		// Signing the signed file in place with Peer adds a second signature, and DelSign with 2
		// is then expected to give back the original bytes.
		Assert.Equal(0, verba.SignFile(signed, signed, Peer.ToCharArray()));
		Assert.Equal(0, verba.SignFileSeparate(doc, Me.ToCharArray()));
		Assert.True(File.Exists(doc + ".ca"));
		Assert.Equal(0, verba.DelSign(signed, 2));
		Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(signed));

		string sealedFile = doc + ".enc", opened = doc + ".out";
		Assert.Equal(0, verba.EnCryptFile(doc, sealedFile, 2, 1, "000001"));
		Assert.DoesNotContain("документ", File.ReadAllText(sealedFile));
		// A successful decrypt with Me is expected to report phase 3.
		Assert.Equal(0, verba.DeCryptFile(sealedFile, opened, Me, pubKeys, out int phase));
		Assert.Equal(3, phase);
		Assert.Equal("документ", File.ReadAllText(opened));

		// extractError stays false because Peer's public key file exists.
		Assert.Equal(0, verba.EnCryptFileEx(doc, sealedFile, Me, Peer, pubKeys, out bool extractError));
		Assert.False(extractError);
		File.Delete(opened);
		Assert.Equal(0, verba.DeCryptFile(sealedFile, opened, Peer, pubKeys, out phase));
		Assert.Equal("документ", File.ReadAllText(opened));
		// Only the recipient's key opens it.
		Assert.Equal(6, verba.DeCryptFile(sealedFile, opened, Me, pubKeys, out phase));
	}

	[Fact]
	public void FailuresReturnTheCodesVerbaErrTextNames()
	{
		string doc = NewFile("данные"), missing = Path.Combine(dir, "none");
		Assert.Equal(21, verba.SignFile(missing, doc + ".s", Me.ToCharArray()));
		Assert.Equal(22, verba.SignFile(doc, Path.Combine(missing, "x"), Me.ToCharArray()));
		Assert.Equal(30, verba.DelSign(doc, 1));
		// A file that was never encrypted fails with 29 at phase 1.
		Assert.Equal(29, verba.DeCryptFile(doc, doc + ".out", Me, pubKeys, out int phase));
		Assert.Equal(1, phase);
		// Id 0009000009 has no key files, so it yields 117 with extractError set, and 6 from
		// InitKey and SignFile.
		Assert.Equal(117, verba.EnCryptFileEx(doc, doc + ".enc", Me, "0009000009", pubKeys, out bool extractError));
		Assert.True(extractError);
		Assert.Equal(6, verba.InitKey(keys, "0009000009"));
		Assert.Equal(6, verba.SignFile(doc, doc + ".s", "0009000009".ToCharArray()));

		Assert.Equal(0, verba.EnCryptFile(doc, doc + ".enc", 1, 2, "000001"));
		// After Peer's key is reset with false, decrypting as Peer gives 6.
		Assert.Equal(0, verba.ResetKeyEx(Peer, false));
		Assert.Equal(6, verba.DeCryptFile(doc + ".enc", doc + ".out", Peer, pubKeys, out phase));
		// Once CryptoDone has run, encryption returns 8, and CryptoInit with a missing key folder
		// returns 8 too.
		Assert.Equal(0, verba.CryptoDone());
		Assert.Equal(8, verba.EnCryptFile(doc, doc + ".enc", 1, 2, "000001"));
		Assert.Equal(8, verba.CryptoInit(missing, pubKeys));

		Assert.Equal("Ошибка 21 : Ошибка открытия входного файла", verba.VerbaErrText(21));
		Assert.Equal("Ошибка 117 : Указанный открытый ключ отсутствует в справочнике", verba.VerbaErrText(117));
		// Code 0 gives only the prefix, with an empty message.
		Assert.Equal("Ошибка 0 : ", verba.VerbaErrText(0));
		Assert.Equal("Ошибка 5 : Ошибки при операции. Смотрите протокол.", verba.VerbaErrText(5));
	}
}
