/*
 * A stable id for this machine and user, sent as X-Device-Id: a hash of the machine and user
 * names, so it is the same on every run and says nothing about either name.
 */
using System.Security.Cryptography;
using System.Text;

namespace ScreenAssist.Services;

internal static class DeviceFingerprint
{
    private static readonly Lazy<string> Id = new(() => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}\n{Environment.UserName}")))[..32]);

    public static string GetId() => Id.Value;
}
