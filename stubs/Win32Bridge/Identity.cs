// Stand-in for Win32Bridge.Identity, the bridge to the Windows account of the current user (Mono
// has no WindowsIdentity.User). It makes a string in SID form from a hash of the machine and user
// names: stable for the current user, different between users.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Win32Bridge
{
    public class Identity
    {
        public string GetCurrentUserSidString()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4),
                BitConverter.ToUInt32(hash, 8), 1000 + BitConverter.ToUInt16(hash, 12) % 9000);
        }
    }
}
