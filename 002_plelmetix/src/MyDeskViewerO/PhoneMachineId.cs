/*
 * Returns a per-install phone id: it is built once, stored in preferences, and cached in memory,
 * so later calls on any thread get the same string. Current holds Sync for the whole lookup, so
 * two first calls cannot each create and store a different id.
 */
using System.Threading;
using Microsoft.Maui.Storage;

namespace pl.elmetix.MyDeskViewerO;

public static class PhoneMachineId
{
    private const string MachineIdPreferenceKey = "MyDeskViewerO.PhoneMachineId.v1";
    private const string FallbackSeedPreferenceKey = "MyDeskViewerO.PhoneMachineSeed.v1";
    private const string Alphabet = "23456789abcdefghjkmnpqrstuvwxyz";
    private static readonly Lock Sync = new();
    private static string? cachedMachineId;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static void WritePreference(string key, string value) => Preferences.Set(key, value);

    /// <summary>
    /// The phone's id for the X-EView-Device header: made once from random letters of Alphabet
    /// and kept in preferences.
    /// </summary>
    public static string Current
    {
        get
        {
            lock (Sync)
            {
                if (cachedMachineId != null)
                    return cachedMachineId;
                string stored = Preferences.Get(MachineIdPreferenceKey, "");
                if (stored.Length == 0)
                {
                    // Each of the 16 characters comes from the cryptographic generator and the
                    // 31-character Alphabet; with the "phone-" prefix the id is 22 characters
                    // long.
                    var chars = new char[16];
                    for (int i = 0; i < chars.Length; i++)
                        chars[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
                    stored = "phone-" + new string(chars);
                    WritePreference(MachineIdPreferenceKey, stored);
                }
                return cachedMachineId = stored;
            }
        }
    }
}
