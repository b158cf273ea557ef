/*
 * Reads and writes settings.secrets.dat: the basemap credentials as UTF-8 JSON, encrypted for the
 * current Windows user with DPAPI (ProtectedData). Writes go through AtomicFileWriter, which keeps
 * the previous file as ".bak" for AppSettings' rollback. Failures, including a system without
 * DPAPI, come back as false with a message and are never thrown.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace GdbSchemaParser;

internal static class AppSecretStore
{
    /// <summary>
    /// A missing or empty file is not an error: it returns true with hasStoredSecrets false and
    /// empty values.
    /// </summary>
    internal static bool TryLoad(string path, out AppSecretValues values, out bool hasStoredSecrets, out string error)
    {
        values = new AppSecretValues(string.Empty, string.Empty);
        hasStoredSecrets = false;
        error = string.Empty;
        byte[]? protectedBytes = null;
        byte[]? plainBytes = null;
        try
        {
            if (!File.Exists(path))
                return true;

            protectedBytes = File.ReadAllBytes(path);
            if (protectedBytes.Length == 0)
                return true;

            plainBytes = Unprotect(protectedBytes);
            var stored = JsonSerializer.Deserialize<AppSecretValues>(plainBytes)
                ?? throw new InvalidDataException("安全设置文件内容为空。");
            values = new AppSecretValues(stored.BasemapCustomApiKey ?? string.Empty, stored.BasemapHeaderValue ?? string.Empty);
            hasStoredSecrets = true;
            return true;
        }
        catch (Exception ex)
        {
            error = "安全设置读取失败：" + ex.Message;
            return false;
        }
        finally
        {
            if (plainBytes is not null)
                CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    internal static bool TrySave(string path, AppSecretValues values, out string error)
    {
        error = string.Empty;
        byte[]? plainBytes = null;
        try
        {
            plainBytes = JsonSerializer.SerializeToUtf8Bytes(new AppSecretValues(
                values?.BasemapCustomApiKey ?? string.Empty,
                values?.BasemapHeaderValue ?? string.Empty));
            AtomicFileWriter.Write(path, Protect(plainBytes));
            return true;
        }
        catch (Exception ex)
        {
            error = "安全设置保存失败：" + ex.Message;
            return false;
        }
        finally
        {
            if (plainBytes is not null)
                CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    // Kept in their own methods so that a system without the DPAPI assembly fails inside the
    // callers' try blocks rather than when they are compiled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Protect(byte[] plainBytes) =>
        ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Unprotect(byte[] protectedBytes) =>
        ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
}
