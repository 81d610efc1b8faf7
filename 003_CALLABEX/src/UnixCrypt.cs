using System;
using System.Security.Cryptography;
using System.Text;

namespace CALLABEX
{
	public class UnixCrypt
	{
		private const string sItoa64 = "./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

		/// <summary>
		/// Returns the MD5-crypt hash of sPasswd in crypt(3) form, "$1$" + salt + "$" + 22
		/// characters, which useradd -p takes. Only the first 8 salt characters are used.
		/// </summary>
		public static string Crypt(string sSalt, string sPasswd)
		{
			const string sMagic = "$1$";
			if(sSalt.Length > 8)
			{
				sSalt = sSalt.Substring(0, 8);
			}
			byte[] arrPasswd = Encoding.UTF8.GetBytes(sPasswd);
			byte[] arrSalt = Encoding.UTF8.GetBytes(sSalt);
			byte[] arrMagic = Encoding.UTF8.GetBytes(sMagic);
			byte[] arrFinal;

			using(MD5 md5 = MD5.Create())
			{
				// The alternate sum, password + salt + password, is mixed in once for every 16
				// bytes of password.
				byte[] arrAlt = md5.ComputeHash(Concat(arrPasswd, arrSalt, arrPasswd));
				System.IO.MemoryStream ms = new System.IO.MemoryStream();
				ms.Write(arrPasswd, 0, arrPasswd.Length);
				ms.Write(arrMagic, 0, arrMagic.Length);
				ms.Write(arrSalt, 0, arrSalt.Length);
				for(int iLeft = arrPasswd.Length; iLeft > 0; iLeft -= 16)
				{
					ms.Write(arrAlt, 0, Math.Min(16, iLeft));
				}
				// Each bit of the password length adds a zero byte (bit set) or the first
				// password byte (bit clear).
				for(int i = arrPasswd.Length; i > 0; i >>= 1)
				{
					if((i & 1) != 0)
					{
						ms.WriteByte(0);
					}
					else
					{
						ms.WriteByte(arrPasswd.Length > 0 ? arrPasswd[0] : (byte)0);
					}
				}
				arrFinal = md5.ComputeHash(ms.ToArray());

				// 1000 rounds, each hashing the last sum together with password and salt in an
				// order set by the round number.
				for(int i = 0; i < 1000; i++)
				{
					ms = new System.IO.MemoryStream();
					if((i & 1) != 0)
					{
						ms.Write(arrPasswd, 0, arrPasswd.Length);
					}
					else
					{
						ms.Write(arrFinal, 0, arrFinal.Length);
					}
					if(i % 3 != 0)
					{
						ms.Write(arrSalt, 0, arrSalt.Length);
					}
					if(i % 7 != 0)
					{
						ms.Write(arrPasswd, 0, arrPasswd.Length);
					}
					if((i & 1) != 0)
					{
						ms.Write(arrFinal, 0, arrFinal.Length);
					}
					else
					{
						ms.Write(arrPasswd, 0, arrPasswd.Length);
					}
					arrFinal = md5.ComputeHash(ms.ToArray());
				}
			}

			StringBuilder sb = new StringBuilder(sMagic + sSalt + "$");
			To64(sb, (arrFinal[0] << 16) | (arrFinal[6] << 8) | arrFinal[12], 4);
			To64(sb, (arrFinal[1] << 16) | (arrFinal[7] << 8) | arrFinal[13], 4);
			To64(sb, (arrFinal[2] << 16) | (arrFinal[8] << 8) | arrFinal[14], 4);
			To64(sb, (arrFinal[3] << 16) | (arrFinal[9] << 8) | arrFinal[15], 4);
			To64(sb, (arrFinal[4] << 16) | (arrFinal[10] << 8) | arrFinal[5], 4);
			To64(sb, arrFinal[11], 2);
			return(sb.ToString());
		}

		/// <summary>
		/// Appends iCount characters of the crypt alphabet, taking 6 bits of iValue at a time,
		/// lowest bits first.
		/// </summary>
		private static void To64(StringBuilder sb, int iValue, int iCount)
		{
			for(int i = 0; i < iCount; i++)
			{
				sb.Append(sItoa64[iValue & 0x3f]);
				iValue >>= 6;
			}
		}

		private static byte[] Concat(byte[] arr1, byte[] arr2, byte[] arr3)
		{
			byte[] arrAll = new byte[arr1.Length + arr2.Length + arr3.Length];
			arr1.CopyTo(arrAll, 0);
			arr2.CopyTo(arrAll, arr1.Length);
			arr3.CopyTo(arrAll, arr1.Length + arr2.Length);
			return(arrAll);
		}
	}
}
