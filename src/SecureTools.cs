/*
 * Turns a string into Base64 ciphertext and back with TripleDES, deriving the key from a
 * caller-supplied key string through PasswordDeriveBytes. Encrypt and Decrypt repeat the same IV
 * and key derivation, so text only comes back with the same key string; otherwise Decrypt fails or
 * returns other text.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;

namespace Robosync
{
    public static class SecureTools
    {        
		public static string Encrypt(string plainMessage, string key)
		{
            // all I know about to work with TripleDESCryptoServiceProvider stay in this procedure.
			TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
			des.IV = new byte[8];
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(key, new byte[0]);
			// A 128-bit derivation gives a 16-byte key, a size TripleDES accepts.
			des.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
			MemoryStream ms = new MemoryStream((plainMessage.Length * 2));
			CryptoStream encStream = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
			byte[] plainBytes = Encoding.UTF8.GetBytes(plainMessage);
			encStream.Write(plainBytes, 0, plainBytes.Length);
			// Writes the padded final block; without it the last bytes would be missing from ms.
			encStream.FlushFinalBlock();
			byte[] encryptedBytes = new byte[(ms.Length)];
			// Writing left the position at the end, so rewind before copying out all bytes.
			ms.Position = 0;
			ms.Read(encryptedBytes, 0, (int)ms.Length);
			encStream.Close();
			return Convert.ToBase64String(encryptedBytes);
		}

        public static string Decrypt(string encryptedBase64, string key)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.IV = new byte[8];
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(key, new byte[0]);
            des.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
            // Invalid Base64 input throws here, before any decryption.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedBase64);
            MemoryStream ms = new MemoryStream((encryptedBase64.Length));
            CryptoStream encStream = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            encStream.Write(encryptedBytes, 0, encryptedBytes.Length);
            encStream.FlushFinalBlock();
            byte[] plainBytes = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(plainBytes, 0, (int)ms.Length);
            encStream.Close();
            return Encoding.UTF8.GetString(plainBytes);
        }

	}
}
