/*
 * Stores one user profile as an encrypted file at a fixed full path. Load decrypts and imports the
 * file, and turns read or decrypt failures into null. Save exports, encrypts and atomically
 * replaces the file, and any failure in it reaches the caller.
 */
using System.Security.Cryptography;
using System.Text;
using CommercialDictation.Domain;

namespace CommercialDictation.Windows;

public sealed class LocalProfileStore
{
    public LocalProfileStore(string filePath) => FilePath = Path.GetFullPath(filePath);

    public string FilePath { get; }

    /// <summary>
    /// The saved profile, or null when there is none. A file that can't be read or decrypted, or
    /// whose preferences are invalid, is logged and read as none.
    /// </summary>
    public LocalProfile? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] plain = UserDataProtection.Unprotect(File.ReadAllBytes(FilePath));
            // The decrypted buffer is zeroed even when Import throws.
            try { return Personalization.Import(Encoding.UTF8.GetString(plain)); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or CryptographicException or ArgumentException)
        {
            ErrorLog.Write(ex, "profile");
            return null;
        }
    }

    public void Save(LocalProfile profile)
    {
        byte[] plain = Encoding.UTF8.GetBytes(Personalization.Export(profile));
        byte[] encrypted;
        // The plaintext is wiped as soon as it has been encrypted, whether or not encryption
        // succeeds.
        try { encrypted = UserDataProtection.Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique name together with CreateNew means concurrent saves never write into the same
        // temporary file.
        string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                // The data is flushed to disk before the move, so the replaced file never points
                // at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, FilePath, overwrite: true);
        }
        finally
        {
            // This deletes the temporary file only when the write or the move failed. After a
            // successful move it no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone.
    /// </summary>
    public void Delete() => File.Delete(FilePath);
}
