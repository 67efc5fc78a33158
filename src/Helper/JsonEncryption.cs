/*
 * Wraps strings in a 3DES-encrypted, Base64-encoded JSON envelope, unwraps them again, and
 * computes MD5-based fingerprints of files and of file chunks. BoxEncryption encrypts with
 * Encrypt3DES, adds a verify digest and Base64-encodes the JSON. BoxDecrypt cleans the text,
 * decodes the outer Base64, parses the JSON through JsonOperation and passes only encrypt_data to
 * Decrypt3DES. ComputeHashFile chooses between a full streamed MD5 and a sampled hash built from
 * four small windows plus the length. ComputeHashChunk applies either scheme to one chunk's byte
 * range.
 */
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace ObroLio.Resources.Helper
{
    public class JsonEncryption
    {
        /// <summary>
        /// Default key for BoxEncryption and BoxDecrypt. The 3DES methods use the string's UTF-8
        /// bytes directly as the key, so any replacement must encode to 16 or 24 bytes, the key
        /// sizes TripleDES accepts, and both ends must use the same value.
        /// </summary>
        const string key = "YOUR_3DES_KEY_24_CHARS__";
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string BoxEncryption(string data, string key = JsonEncryption.key)
        {
            // Sent only as its MD5 hex digest, and that same digest is the first input to verify.
            var app_key = "YOUR_APP_KEY";
            var encrypt_data = Encrypt3DES(data, key);
            // verify is MD5(MD5(app_key) + key + encrypt_data), where every part is hex or Base64
            // text, so a receiver holding the same app key and 3DES key can recompute it and
            // compare.
            var verify = Md5ComputeHashString(Md5ComputeHashString(app_key) + key + encrypt_data);
            // The envelope is a flat JSON object of three string fields, UTF-8 then Base64
            // encoded; BoxDecrypt relies on it being flat when it cuts the text at the first
            // closing brace.
            return Base64Encode(JsonConvert.SerializeObject(new Dictionary<string, string>()
            {
                {"app_key", Md5ComputeHashString(app_key)},
                {"encrypt_data",encrypt_data },
                {"verify", verify  }
            }));
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="strEncrypted"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string BoxDecrypt(string strEncrypted, string key = JsonEncryption.key)
        {
            // Undoes transport damage: '%' and ',' are dropped, and spaces are turned back into
            // '+', since form decoding turns a '+' in Base64 text into a space.
            strEncrypted = strEncrypted.Replace("%", "").Replace(",", "").Replace(" ", "+");
            // Convert.FromBase64String throws unless the length is a multiple of 4, so surplus
            // trailing characters are cut rather than padded: 103 characters become 100, and
            // whatever those three carried is lost.
            if (strEncrypted.Length % 4 > 0)
            {
                strEncrypted = strEncrypted.Substring(0, strEncrypted.Length - strEncrypted.Length % 4);
            }
            strEncrypted = UnBase64String(strEncrypted);
            // Backslashes from JSON escaping are removed, and everything after the first '}' is
            // dropped before the brace is put back, so stray trailing bytes are ignored; hex
            // digests and Base64 values contain neither character.
            strEncrypted = strEncrypted.Replace("\\", "").Split("}")[0] + "}";
            // JsonOperation marks parse errors as handled, so malformed input can come back as
            // null, which is raised here as ArgumentNullException.
            var objDecrypt = JsonOperation.DeserializeObject<Decrypt>(strEncrypted) ?? throw new ArgumentNullException(nameof(strEncrypted));
            strEncrypted = objDecrypt.encrypt_data.Replace(" ", "");
            strEncrypted = Decrypt3DES(strEncrypted, key);
            return strEncrypted;
        }

        /// <summary>
        /// 3DES 加密
        /// </summary>
        /// <param name="strString"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string Encrypt3DES(string strString, string strKey)
        {
            using TripleDES des = TripleDES.Create();
            // TripleDES.Create starts in CBC mode with PKCS7 padding, the settings Decrypt3DES
            // sets explicitly. The IV string is used as raw UTF-8 bytes and must encode to exactly
            // 8 bytes, the 3DES block size, and must match the one in Decrypt3DES.
            using (MemoryStream ms = new())
            {
                // 创建加密流
                using (CryptoStream cs = new(ms, des.CreateEncryptor(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes("YOUR_IV!")), CryptoStreamMode.Write))
                {
                    // 将要加密的数据字节写入加密流
                    var bts = Encoding.UTF8.GetBytes(strString);
                    cs.Write(bts, 0, bts.Length);
                    // FlushFinalBlock writes the padded last block into ms, so ms must be read
                    // only after it. PKCS7 always pads, so 5 input bytes give 8 output bytes and 8
                    // give 16.
                    cs.FlushFinalBlock();
                    // 获取加密后的数据字节
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// 3DES 解密
        /// </summary>
        /// <param name="strString"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string Decrypt3DES(string strString, string strKey)
        {
            using TripleDES des = TripleDES.Create();
            des.Padding = PaddingMode.PKCS7;
            des.Mode = CipherMode.CBC;
            using (MemoryStream ms = new())
            {
                // 创建解密流
                using (CryptoStream cs = new(ms, des.CreateDecryptor(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes("YOUR_IV!")), CryptoStreamMode.Write))
                {
                    // 将要解密的数据字节写入解密流
                    var bts = Convert.FromBase64String(strString);
                    cs.Write(bts, 0, bts.Length);
                    // Padding is checked and stripped here, so a wrong key or altered ciphertext
                    // normally fails at this call with a CryptographicException.
                    cs.FlushFinalBlock();
                    // 获取解密后的数据字节
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Base64 编码
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Base64 解码
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string UnBase64String(string value)
        {
            // Null or empty input yields an empty string instead of throwing; other non-Base64
            // text still throws FormatException.
            if (value == null || value == "") { return "";}
            byte[] bitArray = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(bitArray);
        }

        ///<summary>
        ///计算字符串的 MD5 值
        ///</summary>
        /// <param name="str"></param>
        public static string Md5ComputeHashString(string str)
        {
            // Create a new instance of the MD5 object.  
            MD5 md5 = MD5.Create();
            // ComputeHash - returns byte array  
            var stringBuilder = new StringBuilder();
            byte[] bts = Encoding.UTF8.GetBytes(str);
            byte[] byteArray = md5.ComputeHash(bts);
            foreach (var t in byteArray)
            {
                // Format "x2" writes each byte as two lowercase hex digits, so the 16-byte digest
                // always becomes 32 characters; the sampled hashes concatenate these strings.
                stringBuilder.Append(t.ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        ///<summary>
        ///计算字节数组的 MD5 值
        ///</summary>
        /// <param name="bs"></param>
        public static string Md5ComputeHashByte(Byte[] bs)
        {
            // Create a new instance of the MD5 object.  
            MD5 md5 = MD5.Create();
            // ComputeHash - returns byte array  
            var stringBuilder = new StringBuilder();
            byte[] byteArray = md5.ComputeHash(bs);
            foreach (var t in byteArray)
            {
                stringBuilder.Append(t.ToString("x2"));
            }
            return stringBuilder.ToString();
        }
        ///<summary>
        ///计算文件的 hash 值
        ///</summary>
        /// <param name="file"></param>
        public static string Md5ComputeHashFile(FileInfo file)
        {
            // Streams the whole file through MD5. FileShare.ReadWrite lets it read a file another
            // process has open for writing. Any failure, such as a missing or locked file, returns
            // an empty string, which callers must treat as no hash.
            try
            {
                FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var byteArray = MD5.Create().ComputeHash(stream);
                stream.Close();
                var stringBuilder = new StringBuilder();
                for (int i = 0; i < byteArray.Length; i++)
                {
                    stringBuilder.Append(byteArray[i].ToString("x2"));
                }
                return stringBuilder.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        ///<summary>
        ///计算文件的 hash 值
        ///</summary>
        /// <param name="file"></param>
        public static string Oss2ComputeHashFile(FileInfo file)
        {
            // Reads at most 16 KB however large the file. Four MD5 digests of sampled windows
            // (hash0 near the start, hash2 from one third in, hash1 from two thirds in, hash3 near
            // the end) are joined with "_" and the decimal length, then hashed once more.
            // ComputeHashChunk repeats these steps over a byte range.
            try
            {
                Byte[] bitArray;
                string hash0, hash1, hash2, hash3;
                FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (file.Length >= 4096L * 2)
                {
                    bitArray = new byte[4096];

                    // hash0 从文件偏移 4 KB 处读取 4 KB 数据计算而来
                    stream.Seek(4096, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash0 = Md5ComputeHashByte(bitArray);

                    // hash3 从文件末尾前 8 KB 处读取 4 KB 数据计算而来
                    stream.Seek(file.Length - 4096 * 2, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash3 = Md5ComputeHashByte(bitArray);

                }
                else if (file.Length >= 4096L)
                {
                    // Files of 4096 to 8191 bytes hash everything after the first 4 KB: a
                    // 6000-byte file gives a 1904-byte window at offset 4096, and hash3 falls back
                    // to the digest of an empty string.
                    bitArray = new byte[file.Length - 4096];

                    // hash0 从文件偏移 4 KB 处读取剩余数据计算而来
                    stream.Seek(4096, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash0 = Md5ComputeHashByte(bitArray);
                    hash3 = Md5ComputeHashString("");
                }
                else
                {
                    hash0 = hash3 = Md5ComputeHashString("");
                }



                // hash1 从文件中间读取一小段数据计算而来；具体是以中间偏后的 4 KB 数据作为参与计算的数据
                if (file.Length / 3 >= 4096L)
                {
                    bitArray = new byte[4096];
                }
                else
                {
                    bitArray = new byte[file.Length - (file.Length / 3) * 2];
                }
                stream.Seek(file.Length / 3 * 2, SeekOrigin.Begin);
                stream.Read(bitArray, 0, bitArray.Length);
                hash1 = Md5ComputeHashByte(bitArray);

                // hash2 从文件开头偏后的一段数据计算而来
                if (file.Length / 3 * 2 > 4096L)
                {
                    bitArray = new byte[4096];
                }
                else
                {
                    bitArray = new byte[file.Length - (file.Length / 3)];
                }
                stream.Seek(file.Length / 3, SeekOrigin.Begin);
                stream.Read(bitArray, 0, bitArray.Length);
                hash2 = Md5ComputeHashByte(bitArray);
                var p = hash0 + hash1 + hash2 + hash3;
                var _ = "_";
                var length_ = file.Length;
                // The input is 128 hex characters, an underscore and the length, such as "…_6000",
                // so files whose windows match but whose sizes differ still hash differently. A
                // zero-length file hashes four empty windows and "_0".
                var hash = Md5ComputeHashString(p + _ + length_);
                stream.Close();
                return hash;
            }
            catch
            {
                return string.Empty;
            }


        }

        ///<summary>
        ///计算文件的 hash 值
        ///</summary>
        /// <param name="file"></param>
        public static string ComputeHashFile(FileInfo file)
        {
            try
            {
                // Files from 1 byte up to one byte under 52428800 (50 × 1024 × 1024) get a full
                // MD5; empty files and anything larger take the sampled value, so the kind of hash
                // depends on size. Both callees already return an empty string on failure.
                if (file.Length > 0 && file.Length < 52428800)
                {
                    return Md5ComputeHashFile(file);
                }
                return Oss2ComputeHashFile(file);
            }
            catch
            {
                return string.Empty;
            }
        }

        ///<summary>
        ///要上传的文件的 chunk 分片的 MD5。
        ///</summary>
        /// <param name="file">文件路径</param>
        /// <param name="chunk_size">分片大小，单位：字节</param>
        /// <param name="chunk_count">要计算的分片的序号，从 0 开始</param>
        public static string ComputeHashChunk(FileInfo file, HashInfoModel hashInfo, long chunk_size, int chunk_count)
        {

            // chunk_count is a zero-based chunk index, promoted to long before multiplying. The
            // end is clamped to the file length: a 10,000,000-byte file with 4,194,304-byte chunks
            // and index 2 reads 8,388,608 to 10,000,000, so index_size is 1,611,392.
            long start_read_index = chunk_count * chunk_size;
            long end_read_index;
            if (chunk_size * (chunk_count + 1) > file.Length)
            {
                end_read_index = file.Length;
            }
            else
            {
                end_read_index = chunk_size * (chunk_count + 1);
            }
            long index_size = end_read_index - start_read_index;
            string hash_data;
            FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the exact string "md5" reads the whole chunk into one index_size buffer. Any
            // other value runs the sampled scheme with offsets shifted by start_read_index and
            // index_size in place of the file length, so a chunk starting at 0 and covering the
            // whole file matches Oss2ComputeHashFile.
            if (hashInfo.hash_type.Equals("md5"))
            {
                stream.Seek(start_read_index, SeekOrigin.Begin);
                Byte[] bitArray = new byte[index_size];
                stream.Read(bitArray, 0, bitArray.Length);
                hash_data = Md5ComputeHashByte(bitArray);
            }
            else
            {
                Byte[] bitArray;
                string hash0, hash1, hash2, hash3;
                if (index_size >= 4096L * 2)
                {
                    bitArray = new byte[4096];

                    // hash0 从分片偏移 4 KB 处读取 4 KB 数据计算而来
                    stream.Seek(start_read_index + 4096, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash0 = Md5ComputeHashByte(bitArray);

                    // hash3 从分片末尾前 8 KB 处读取 4 KB 数据计算而来
                    stream.Seek(end_read_index - 4096 * 2, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash3 = Md5ComputeHashByte(bitArray);

                }
                else if (index_size >= 4096L)
                {
                    bitArray = new byte[index_size - 4096];

                    // hash0 从分片偏移 4 KB 处读取剩余数据计算而来
                    stream.Seek(start_read_index + 4096, SeekOrigin.Begin);
                    stream.Read(bitArray, 0, bitArray.Length);
                    hash0 = Md5ComputeHashByte(bitArray);
                    hash3 = Md5ComputeHashString("");
                }
                else
                {
                    hash0 = hash3 = Md5ComputeHashString("");
                }

                // hash1 从文件中间读取一小段数据计算而来；具体是以中间偏后的 4 KB 数据作为参与计算的数据
                if (index_size / 3 >= 4096L)
                {
                    bitArray = new byte[4096];
                }
                else
                {
                    bitArray = new byte[index_size - (index_size / 3) * 2];
                }
                stream.Seek(start_read_index + index_size / 3 * 2, SeekOrigin.Begin);
                stream.Read(bitArray, 0, bitArray.Length);
                hash1 = Md5ComputeHashByte(bitArray);

                // hash2 从文件开头偏后的一段数据计算而来
                if (index_size / 3 * 2 > 4096L)
                {
                    bitArray = new byte[4096];
                }
                else
                {
                    bitArray = new byte[index_size - (index_size / 3)];
                }
                stream.Seek(start_read_index + index_size / 3, SeekOrigin.Begin);
                stream.Read(bitArray, 0, bitArray.Length);
                hash2 = Md5ComputeHashByte(bitArray);
                hash_data = hash0 + hash1 + hash2 + hash3;
                hash_data = hash_data + "_" + index_size.ToString();
                hash_data = Md5ComputeHashString(hash_data);
            }

            stream.Close();
            return hash_data;
        }
    }
}
