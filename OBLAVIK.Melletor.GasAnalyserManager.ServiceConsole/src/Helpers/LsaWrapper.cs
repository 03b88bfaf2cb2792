/*
 * Turns an account name into its binary SID, opens the local LSA policy and adds one named right
 * to that account through advapi32. SetRight reports results as Windows error codes: an unmapped
 * name gives ERROR_INVALID_SID, and NTSTATUS results from the LSA calls go through
 * LsaNtStatusToWinError. Once the policy is opened, its handle is closed in a finally.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers
{
    /// <summary>
    /// Grants an account a right (such as SeServiceLogonRight) through the Windows Local Security
    /// Authority (advapi32). Windows only.
    /// </summary>
    public class LsaWrapper
    {
        /// <summary>
        /// Access bits that are requested together in the single LsaOpenPolicy call.
        /// </summary>
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const long ERROR_INVALID_SID = 1337;

        /// <summary>
        /// Marshalled to the native counted-string layout; Length and MaximumLength count bytes,
        /// not characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;
        }

        /// <summary>
        /// Passed zeroed to LsaOpenPolicy; none of its fields are set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        /// <summary>
        /// 0 when the right is granted, else the Windows error code; ERROR_INVALID_SID (1337) when
        /// the name has no SID of its own (built-in names such as LocalSystem).
        /// </summary>
        public long SetRight(string accountName, string privilegeName)
        {
            // A local ".\name" form gets the machine name in front: ".\svc" on host PC1 becomes
            // "PC1\svc", because Substring(1) keeps the backslash.
            string account = accountName.StartsWith(@".\") ? Environment.MachineName + accountName.Substring(1) : accountName;
            byte[] sid;
            try
            {
                SecurityIdentifier identifier = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
                sid = new byte[identifier.BinaryLength];
                identifier.GetBinaryForm(sid, 0);
            }
            catch (IdentityNotMappedException)
            {
                return ERROR_INVALID_SID;
            }

            // With every field zero and IntPtr.Zero as the system name, the local machine's policy
            // is opened.
            LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
            uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out IntPtr policy);
            if (status != 0)
            {
                return LsaNtStatusToWinError(status);
            }

            try
            {
                // For example, "SeServiceLogonRight" has 19 characters, which gives a Length of 38
                // bytes and a MaximumLength of 40, leaving room for a terminating null.
                LSA_UNICODE_STRING[] rights =
                {
                    new LSA_UNICODE_STRING
                    {
                        Buffer = privilegeName,
                        Length = (ushort)(privilegeName.Length * sizeof(char)),
                        MaximumLength = (ushort)((privilegeName.Length + 1) * sizeof(char))
                    }
                };
                // A status of 0 converts to 0, which SetRight returns to mean the right was
                // granted.
                return LsaNtStatusToWinError(LsaAddAccountRights(policy, sid, rights, 1));
            }
            finally
            {
                // Runs on success and on failure alike, so the opened handle is always released.
                LsaClose(policy);
            }
        }
    }
}
