/*
 * Static helpers shared across the application: running work on the WPF dispatcher, looking up
 * localised strings, normalising folder paths, probing file locks, encrypting amounts and
 * settings, reading host identity and formatting cent amounts. Both cipher pairs use AES-256 CBC
 * with PKCS7 padding, ASCII text and Base64, and return an empty string on any failure. The
 * settings pair takes its key from GetMacAddress, so its values round-trip only on a host whose
 * first active non-loopback interface reports the same address.
 */
using Belvero.Controls;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Belvero.Source
{
	public static class Utils
	{
		// Esegue una action sull'UI Thread
		public static void ExecuteUiActionSync(Dispatcher dispatcher, Action act)
		{
			// Runs the action inline when already on the dispatcher's thread, and otherwise blocks
			// on Invoke. Exceptions are logged at Error level and not rethrown.
			try
			{
				if (dispatcher.CheckAccess())
					act();
				else
					dispatcher.Invoke(act);

			}
			catch (Exception ex)
			{
				LogService.WriteLog(LogService.Levels.Error, ex.ToString());
			}
		}

		// Restituisce la stringa in base alla lingua impostata
		public static string GetMessage(string key)
		{
			// A missing resource key gives "Label not found: " plus the key instead of an
			// exception.
			try { return Application.Current.FindResource(key).ToString(); }
			catch (ResourceReferenceKeyNotFoundException) { }
			return "Label not found: " + key;
		}

		// controllo se nel path passato c'è nel nome della cartella e se non ce lo aggiungo
		public static string FixFolderPath(string path)
		{
			// The path must not be empty, because its last character is indexed directly;
			// "C:\data" becomes "C:\data\" on Windows.
			if (path[path.Length - 1] == Path.DirectorySeparatorChar)
				return path;
			return path + Path.DirectorySeparatorChar;
		}

		public static string RemoveFolderEndSeparator(this string name)
		{
			// Removes every trailing separator, not just one: "C:\data\\" becomes "C:\data".
			while (name.EndsWith(Path.DirectorySeparatorChar.ToString()))
				name = name.Remove(name.Length - 1, 1);
			return name;
		}

		public static bool IsFileLocked(string FullFilename)
		{
			var f = new FileInfo(FullFilename);
			// Read/write with FileShare.None fails while another handle is open. Any exception
			// counts as locked, including a missing file or denied access.
			try { using (f.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return false; } }
			catch (Exception) { return true; }

		}

		public static void WaitFileUnlock(string FullFilename)
		{
			// A missing file counts as unlocked. Otherwise this polls every 100 ms for up to 5
			// seconds, returns on the first unlocked probe, and throws when the time runs out.
			if (!File.Exists(FullFilename)) return;

			var start = DateTime.Now;
			while ((DateTime.Now - start).TotalSeconds < 5)
			{
				if (IsFileLocked(FullFilename))
				{
					Thread.Sleep(TimeSpan.FromMilliseconds(100));
					continue;
				}
				return;
			}
			throw new Exception("File is locked: " + FullFilename);
		}

        public static string EncryptAmount(string Text)
        {

            try
            {
                // ASCII encoding replaces non-ASCII characters, so those characters do not survive
                // a round trip.
                byte[] t = Encoding.ASCII.GetBytes(Text);

                //Inizzializzo l'algoritmo AES
                var aesProvider = new AesCryptoServiceProvider
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Key = Encoding.ASCII.GetBytes("AMOUNT_KEY_PLACEHOLDER_32_BYTES_"),
                    IV = Encoding.ASCII.GetBytes("AMOUNT_IV_16BYTE"),
                    Padding = PaddingMode.PKCS7,
                    Mode = CipherMode.CBC
                };

                // Criptazione  
                ICryptoTransform crypto = aesProvider.CreateEncryptor(aesProvider.Key, aesProvider.IV);
                // PKCS7 pads to whole 16-byte blocks, so a 5-character amount gives 16 cipher
                // bytes and 24 Base64 characters.
                byte[] e = crypto.TransformFinalBlock(t, 0, t.Length);
                crypto.Dispose();

                // Restituisce la striga criptata
                return Convert.ToBase64String(e);
            }
            catch (Exception)
            { }
            return string.Empty;
        }

        public static string DecryptAmount(string Text)
		{

			try
			{
				// Invalid Base64, a wrong key or bad padding throws, and the catch below turns
				// that into an empty-string result.
				byte[] t = Convert.FromBase64String(Text);

				//Inizzializzo l'algoritmo AES
				var aesProvider = new AesCryptoServiceProvider
				{
					BlockSize = 128,
					KeySize = 256,
					Key = Encoding.ASCII.GetBytes("AMOUNT_KEY_PLACEHOLDER_32_BYTES_"),
					IV = Encoding.ASCII.GetBytes("AMOUNT_IV_16BYTE"),
					Padding = PaddingMode.PKCS7,
					Mode = CipherMode.CBC
				};

				// De-criptazione  
				ICryptoTransform decrypto = aesProvider.CreateDecryptor(aesProvider.Key, aesProvider.IV);
				var plainBytes = decrypto.TransformFinalBlock(t, 0, t.Length);
				decrypto.Dispose();

				// Restituisce la striga de-criptata
				return Encoding.ASCII.GetString(plainBytes);
			}
			catch (Exception)
			{ }
			return string.Empty;
		}

		#region CLASSI DI UTILITÀ
		public static string GetMacAddress()
		{
			// Returns the address of the first up, non-loopback interface in system order as hex
			// digits, or an empty string when no such interface exists.
			return (from nic in NetworkInterface.GetAllNetworkInterfaces()
					where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
					select nic.GetPhysicalAddress().ToString()).FirstOrDefault() ?? string.Empty;
		}

		public static string GetOsUsername()
		{
			// Returns the Windows account name of the current process.
			return WindowsIdentity.GetCurrent().Name ?? string.Empty;
		}
		#endregion

        #region ENCODE | DECODE
        //encode
        public static string EncryptSettings(string text)
        {
            try
            {
                byte[] t = Encoding.ASCII.GetBytes(text);

                // The key is the MAC address text right-padded with '#' to 32 characters.
                var aesProvider = new AesCryptoServiceProvider
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Key = Encoding.ASCII.GetBytes(GetMacAddress().PadRight(32, '#')),
                    IV = Encoding.ASCII.GetBytes("SETTINGS_IV_16B_"),
                    Padding = PaddingMode.PKCS7,
                    Mode = CipherMode.CBC
                };

                
                ICryptoTransform crypto = aesProvider.CreateEncryptor(aesProvider.Key, aesProvider.IV);
                byte[] e = crypto.TransformFinalBlock(t, 0, t.Length);
                crypto.Dispose();

                return Convert.ToBase64String(e);
            }
            catch (Exception)
            { }
            return string.Empty;

        }

        //decode
        public static string DecryptSettings(string text)
        {
            try
            {
                byte[] t = Convert.FromBase64String(text);

                // The key and IV must match EncryptSettings exactly, or stored settings can no
                // longer be decrypted.
                var aesProvider = new AesCryptoServiceProvider
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Key = Encoding.ASCII.GetBytes(GetMacAddress().PadRight(32, '#')),
                    IV = Encoding.ASCII.GetBytes("SETTINGS_IV_16B_"),
                    Padding = PaddingMode.PKCS7,
                    Mode = CipherMode.CBC
                };

                // De-criptazione  
                ICryptoTransform decrypto = aesProvider.CreateDecryptor(aesProvider.Key, aesProvider.IV);
                var plainBytes = decrypto.TransformFinalBlock(t, 0, t.Length);
                decrypto.Dispose();

                // Restituisce la striga de-criptata
                return Encoding.ASCII.GetString(plainBytes);
            }
            catch (Exception)
            { }
            return string.Empty;
        }
        #endregion

        #region Formatters
        public static string FormatAmout(int amount)
        {
            // Treats the integer as cents; padding to three digits keeps a digit before the comma,
            // so 5 becomes "0,05" and 1234 becomes "12,34".
            var str = amount.ToString().PadLeft(3, '0');
            return str.Insert(str.Length - 2, ",");
        }

        public static string GetCurrencySymbol(string currency)
        {
            // The match is exact and case-sensitive: only "EUR" has a symbol, and every other code
            // gives an empty string.
            switch (currency)
            {
                case "EUR":
                    return "€";
            }
            return string.Empty;
        }
        #endregion
    }
}
