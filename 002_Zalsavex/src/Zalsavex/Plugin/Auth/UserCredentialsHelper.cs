/*
 * Keeps one credentials record on disk, encrypted with DPAPI for the current Windows user plus a
 * fixed entropy, in a Zalsavex\Auth folder under the user's temp directory. Saving turns
 * credentials into JSON through the source-generated UserCredentialsContext, encrypts the bytes
 * and overwrites the file. Loading reverses those steps and turns any failure into null.
 * WaitForCredentials polls until the file appears and then loads it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Auth;

using System.Security.Cryptography;
using System.Text;

public static class UserCredentialsHelper
{
    private const string Filename = "auth_info_enc.zalsavex";

    /// <summary>
    /// Static fields initialize in textual order, so storageDir is set before
    /// storageLocationFilePath is combined from it.
    /// </summary>
    private static readonly string storageDir = GetStorageDir();
    private static readonly string storageLocationFilePath = Path.Combine(storageDir, Filename);
    /// <summary>
    /// Protect and Unprotect must get the same entropy; with a different value every existing file
    /// fails to decrypt, and LoadAndDecrypt returns null.
    /// </summary>
    private static readonly byte[] encryptionEntropy = Encoding.UTF8.GetBytes("ZalsavexAuthData");

    static UserCredentialsHelper()
    {
        EnsureAuthFolderExists();
    }

    public static void SaveAndEncrypt(string info)
    {
        var encryptedData = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(info),
            encryptionEntropy,
            DataProtectionScope.CurrentUser);

        // The folder is checked again because it may have been removed since the static
        // constructor ran.
        EnsureAuthFolderExists();

        File.WriteAllBytes(storageLocationFilePath, encryptedData);
    }

    public static void SaveAndEncrypt(UserCredentials info)
    {
        var json = JsonSerializer.Serialize(info, UserCredentialsContext.Default.UserCredentials);
        SaveAndEncrypt(json);
    }

    public static UserCredentials? LoadAndDecrypt()
    {
        // A missing file, a file encrypted for another user or with other entropy, and malformed
        // JSON all end in the catch and give null.
        try
        {
            var encryptedData = File.ReadAllBytes(storageLocationFilePath);

            var data = ProtectedData.Unprotect(
                encryptedData,
                encryptionEntropy,
                DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(data);

            return JsonSerializer.Deserialize(json, UserCredentialsContext.Default.UserCredentials);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void DeleteCredentials()
    {
        File.Delete(storageLocationFilePath);
    }

    public static async Task<UserCredentials?> WaitForCredentials(CancellationToken? token = null)
    {
        // With a null token the condition compares null to true and stays true, so the loop runs
        // until the file exists; cancellation is noticed only between 250 ms polls.
        while (token?.IsCancellationRequested != true)
        {
            if (File.Exists(storageLocationFilePath))
            {
                // The result can still be null if the file that appeared cannot be decrypted or
                // parsed.
                return LoadAndDecrypt();
            }

            await Task.Delay(250);
        }

        return null;
    }

    public static string GetAuthFilePath()
    {
        return storageLocationFilePath;
    }

    private static string GetStorageDir()
    {
        // The user-scoped TMP variable comes first, then the process temp path; for example TMP =
        // C:\Temp gives C:\Temp\Zalsavex\Auth.
        var tempDir = Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User);
        if (string.IsNullOrEmpty(tempDir))
        {
            tempDir = System.IO.Path.GetTempPath();
        }

        return Path.Combine(tempDir, "Zalsavex", "Auth");
    }

    private static void EnsureAuthFolderExists()
    {
        if (!Directory.Exists(storageDir))
        {
            Directory.CreateDirectory(storageDir);
        }
    }
}
