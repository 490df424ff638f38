/*
 * Encrypts UTF-8 text with DES and returns the ciphertext as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utilities
{
	public static class StringUtility
	{
		/// <summary>
		/// DES加密，密钥的8个ASCII字节同时作为Key和IV，返回Base64字符串
		/// </summary>
		/// <param name="text">要加密的文本</param>
		/// <param name="key">8位密钥</param>
		public static string DESEncrypt(string text, string key)
		{
			using (var des = DES.Create())
			{
				// The key must be exactly 8 ASCII bytes or setting Key throws; because it also
				// serves as the IV, equal texts under one key give equal output.
				des.Key = des.IV = Encoding.ASCII.GetBytes(key);
				var bytes = Encoding.UTF8.GetBytes(text);
				using (var encryptor = des.CreateEncryptor())
				{
					return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
				}
			}
		}
	}
}
