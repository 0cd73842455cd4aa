/*
 * Tests RCCryptoPortal5 file encryption with certificates loaded from .pfx files in a data folder
 * beside the test binaries. It checks round trips into another file and in place. It checks that
 * failing calls leave no output file and keep the source byte for byte, and that error messages
 * start with the method name and '#'. The last test checks the StrFormatByteSize wrapper's
 * formatting and its failure on a short buffer.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AgentCore;
using lornevan;
using Xunit;

public class CryptoTests
{
	/// <summary>
	/// OID passed to EncryptFile as the content-encryption algorithm.
	/// </summary>
	private const string Aes256 = "2.16.840.1.101.3.4.1.42";

	/// <summary>
	/// A new collection on each call, opened with password "test" and exportable keys. The
	/// "recipient" key opens the envelopes and the "other" key does not.
	/// </summary>
	private static X509Certificate2Collection Certs(string name) => new X509Certificate2Collection(
		new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name + ".pfx"), "test", X509KeyStorageFlags.Exportable));

	[Fact]
	public void EncryptsAndDecryptsEnvelopesIntoAnotherFileAndInPlace()
	{
		string dir = TestEnv.NewTempDir();
		string plain = Path.Combine(dir, "a.txt"), envelope = Path.Combine(dir, "a.p7m"), opened = Path.Combine(dir, "b.txt");
		File.WriteAllText(plain, "содержимое письма");

		RCCryptoPortal5.EncryptFile(plain, envelope, Certs("recipient"), Aes256);
		// The envelope text must not carry the plain content.
		Assert.DoesNotContain("содержимое", File.ReadAllText(envelope));
		RCCryptoPortal5.DecryptFile(envelope, opened, Certs("recipient"));
		Assert.Equal("содержимое письма", File.ReadAllText(opened));

		// With the same path as input and output, the envelope replaces the file. Its length
		// equals the first envelope's, which was made from equal content.
		RCCryptoPortal5.EncryptFile(opened, opened, Certs("recipient"), Aes256);
		Assert.Equal(File.ReadAllBytes(envelope).Length, File.ReadAllBytes(opened).Length);
		RCCryptoPortal5.DecryptFile(opened, opened, Certs("recipient"));
		Assert.Equal("содержимое письма", File.ReadAllText(opened));
	}

	[Fact]
	public void FailuresRemoveThePartialOutputAndKeepTheSource()
	{
		string dir = TestEnv.NewTempDir();
		string plain = Path.Combine(dir, "a.txt"), envelope = Path.Combine(dir, "a.p7m"), opened = Path.Combine(dir, "b.txt");
		File.WriteAllText(plain, "данные");
		RCCryptoPortal5.EncryptFile(plain, envelope, Certs("recipient"), Aes256);
		byte[] sealedBytes = File.ReadAllBytes(envelope);

		// A certificate without the matching key fails, and no partial output file is left.
		var wrongCert = Assert.Throws<Exception>(() => RCCryptoPortal5.DecryptFile(envelope, opened, Certs("other")));
		Assert.StartsWith("RCCryptoPortal5::DecryptFile #", wrongCert.Message);
		Assert.False(File.Exists(opened));
		// An in-place failure keeps the envelope unchanged.
		Assert.Throws<Exception>(() => RCCryptoPortal5.DecryptFile(envelope, envelope, Certs("other")));
		Assert.Equal(sealedBytes, File.ReadAllBytes(envelope));

		// A plain file is not an envelope, so decoding fails and the plain source survives.
		Assert.Throws<Exception>(() => RCCryptoPortal5.DecryptFile(plain, opened, Certs("recipient")));
		Assert.False(File.Exists(opened));
		Assert.Equal("данные", File.ReadAllText(plain));

		// A missing source fails with the EncryptFile prefix, again with no output file.
		var missing = Assert.Throws<Exception>(() => RCCryptoPortal5.EncryptFile(Path.Combine(dir, "none"), opened, Certs("recipient"), Aes256));
		Assert.StartsWith("RCCryptoPortal5::EncryptFile #", missing.Message);
		Assert.False(File.Exists(opened));
	}

	[Fact]
	public void StrFormatByteSizeWritesBytesKbMbGb()
	{
		// Returns null when the call returns 0, as it does below with a capacity of 4 for a GB
		// string.
		string Format(long size, int capacity = 32)
		{
			var buffer = new StringBuilder(capacity);
			return UtilsPInvoke.StrFormatByteSize(size, buffer, capacity) == 0 ? null : buffer.ToString();
		}
		// Worked values: 1229/1024 gives 1.20 KB, 16043213/1048576 gives 15.3 MB, and 2L<<30 is
		// exactly 2 GB.
		Assert.Equal("532 bytes", Format(532));
		Assert.Equal("1.20 KB", Format(1229));
		Assert.Equal("15.3 MB", Format(16043213));
		Assert.Equal("2.00 GB", Format(2L << 30));
		Assert.Null(Format(2L << 30, 4));
	}
}
