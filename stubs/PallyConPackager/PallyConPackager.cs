// Stand-in for the packager SDK and its key server, which cannot be had here. It does the
// work itself: NcgPackaging encrypts the source with AES into a .ncg package, and
// GetPackInfoDataFromServer derives the content keys from the site key instead of asking a
// server. Failures write their reason to ./tmp.log, where the program reads it.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PallyConPackagerRuntimeComponent.Interface;

namespace PallyConPackagerRuntimeComponent.Interface
{
    public delegate void OnBeginDelegate(object userData);
    public delegate void OnProcessingDelegate(long current, long total, object userData);
    public delegate void OnCompleteDelegate(bool isSucceed, object userData);

    public class PallyConPackagerWorkCallback
    {
        internal OnBeginDelegate OnBegin;
        internal OnProcessingDelegate OnProcessing;
        internal OnCompleteDelegate OnComplete;

        public void SetOnBeginDelegate(OnBeginDelegate d) { OnBegin = d; }
        public void SetOnProcessingDelegate(OnProcessingDelegate d) { OnProcessing = d; }
        public void SetOnCompleteDelegate(OnCompleteDelegate d) { OnComplete = d; }
    }
}

namespace PallyConPackagerRuntimeComponent
{
    public enum PallyConPackagerUIType { Simple }

    public class refContentPackInfoData
    {
        public string cid, kid, cek, cencCek, pssh;
    }

    public class PallyConPackagerCLI
    {
        static readonly byte[] WidevineSystemId = { 0xed, 0xef, 0x8b, 0xa9, 0x79, 0xd6, 0x4a, 0xce, 0xa3, 0xc8, 0x27, 0xdc, 0xd5, 0x1d, 0x21, 0xed };
        string _source, _target, _siteId, _siteKey, _licenseUrl;
        PallyConPackagerWorkCallback _callback = new PallyConPackagerWorkCallback();
        object _userData;

        public void SetPackFile(string source, string target)
        {
            _source = LocalPath(source);
            _target = LocalPath(target);
        }

        public void SetPackInfoData(string siteId, PallyConPackagerUIType uiType, string siteKey, string licenseUrl, string packagerUrl)
        {
            _siteId = siteId;
            _siteKey = siteKey;
            _licenseUrl = licenseUrl;
        }

        public void SetWorkCallback(PallyConPackagerWorkCallback callback, object userData)
        {
            _callback = callback;
            _userData = userData;
        }

        /// <summary>Writes the .ncg package: "NCG1", content id, site ID, license URL, IV, AES-CBC data. 0 on success, -1 on failure.</summary>
        public int NcgPackaging()
        {
            if (!File.Exists(_source))
            {
                return Fail("Source file not found: " + _source);
            }
            _callback.OnBegin?.Invoke(_userData);
            try
            {
                using (Aes aes = Aes.Create())
                using (FileStream input = File.OpenRead(_source))
                using (FileStream output = new FileStream(_target, FileMode.CreateNew))
                {
                    aes.Key = DeriveKey("ncg");
                    BinaryWriter header = new BinaryWriter(output);
                    header.Write(Encoding.ASCII.GetBytes("NCG1"));
                    header.Write(ContentId());
                    header.Write(_siteId ?? "");
                    header.Write(_licenseUrl ?? "");
                    header.Write(aes.IV);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            crypto.Write(buffer, 0, read);
                            _callback.OnProcessing?.Invoke(input.Position, input.Length, _userData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Fail("Packaging failed for " + _source + ": " + e.Message);
                _callback.OnComplete?.Invoke(false, _userData);
                return -1;
            }
            _callback.OnComplete?.Invoke(true, _userData);
            return 0;
        }

        /// <summary>Fills in the content id and base64 keys; leaves cid null without a site ID and key.</summary>
        public void GetPackInfoDataFromServer(refContentPackInfoData info)
        {
            if (string.IsNullOrEmpty(_siteId) || string.IsNullOrEmpty(_siteKey))
            {
                Fail("Site ID or packager key is empty: no packaging information");
                return;
            }
            byte[] kid = DeriveKey("kid");
            info.kid = Convert.ToBase64String(kid);
            info.cek = Convert.ToBase64String(DeriveKey("cek"));
            info.cencCek = Convert.ToBase64String(DeriveKey("cenc"));
            info.pssh = Convert.ToBase64String(WidevinePssh(kid));
            info.cid = ContentId();
        }

        // A version 0 'pssh' box for Widevine whose data holds the key id (protobuf field 2).
        static byte[] WidevinePssh(byte[] kid)
        {
            byte[] data = new byte[] { 0x12, (byte)kid.Length }.Concat(kid).ToArray();
            return BigEndian(32 + data.Length).Concat(Encoding.ASCII.GetBytes("pssh")).Concat(new byte[4])
                .Concat(WidevineSystemId).Concat(BigEndian(data.Length)).Concat(data).ToArray();
        }

        static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        string ContentId()
        {
            return Path.GetFileNameWithoutExtension(_source);
        }

        byte[] DeriveKey(string purpose)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_siteKey ?? "")))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(_siteId + ":" + ContentId() + ":" + purpose)).Take(16).ToArray();
            }
        }

        static int Fail(string reason)
        {
            File.WriteAllText("./tmp.log", reason + "\r\n");
            return -1;
        }

        internal static string LocalPath(string path)
        {
            return path?.Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    public static class PallyConPackagerUtil
    {
        /// <summary>Every file in the folder; empty when the folder is missing.</summary>
        public static FileInfo[] GetMp4FileInfoFromFolder(string folder)
        {
            DirectoryInfo directory = new DirectoryInfo(PallyConPackagerCLI.LocalPath(folder));
            return directory.Exists ? directory.GetFiles() : new FileInfo[0];
        }

        /// <summary>The bytes of a base64 string as lower-case hex, joined by the separator when one is given.</summary>
        public static string HexStringBase64Decoding(string base64, string separator)
        {
            return string.Join(separator ?? "", Convert.FromBase64String(base64).Select(b => b.ToString("x2")));
        }
    }
}
