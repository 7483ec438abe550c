using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GameLauncher.Utils;
using Microsoft.Win32;

namespace GameLauncher.Core
{
    /// <summary>
    /// DeviceId is a hash, never the raw hardware value. SourceSummary names which source produced
    /// it.
    /// </summary>
    public sealed class MachineIdentityInfo
    {
        public string DeviceId { get; set; }
        public string SourceSummary { get; set; }
    }
    /// <summary>
    /// The disk and MAC values are exposed only as full SHA-256 hex, and as empty when unavailable.
    /// </summary>
    public sealed class MachineSecuritySnapshot
    {
        public string DeviceId { get; set; }
        public string DeviceIdSource { get; set; }
        public string DiskIdHash { get; set; }
        public string MacHash { get; set; }
    }

    /// <summary>
    /// Derives a machine identifier by trying hardware sources in priority order. The result is
    /// cached for the process lifetime.
    /// </summary>
    public static class MachineIdentityService
    {
        private const string MachineGuidRegistryPath = @"SOFTWARE\Microsoft\Cryptography";
        private static readonly object SyncRoot = new object();
        private static MachineIdentityInfo _cached;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);
        /// <summary>
        /// Unlike GetCurrent, this returns the raw normalized value, not a hash. It falls back from
        /// the physical disk serial, to the volume serial, to MachineGuid, and may return an empty
        /// string.
        /// </summary>
        public static string GetDiskSerial()
        {
            string physicalDiskSerial = NormalizeComponent(ReadSystemDiskPhysicalSerial());
            if (!string.IsNullOrEmpty(physicalDiskSerial))
            {
                return physicalDiskSerial;
            }
            string volumeSerial = NormalizeComponent(ReadSystemVolumeSerial());
            if (!string.IsNullOrEmpty(volumeSerial))
            {
                return volumeSerial;
            }
            return NormalizeComponent(ReadMachineGuid());
        }

        public static MachineIdentityInfo GetCurrent()
        {
            // The lock keeps concurrent first callers from running the slow WMI lookups twice and
            // caching different results.
            lock (SyncRoot)
            {
                if (_cached != null)
                {
                    return _cached;
                }

                // The first source whose normalized value is non-empty wins, so reordering this
                // chain changes the DeviceId on existing machines. Each value is hashed together
                // with its source name, so the same raw value from two sources gives different
                // ids.
                _cached = TryBuildCandidate("SystemDiskPhysicalSerial", ReadSystemDiskPhysicalSerial())
                    ?? TryBuildCandidate("BaseBoardSerial", ReadWmiProperty("Win32_BaseBoard", "SerialNumber"))
                    ?? TryBuildCandidate("SmbiosUuid", ReadWmiProperty("Win32_ComputerSystemProduct", "UUID"))
                    ?? TryBuildCandidate("EnclosureSerial", ReadWmiProperty("Win32_SystemEnclosure", "SerialNumber"))
                    ?? TryBuildCandidate("BiosSerial", ReadWmiProperty("Win32_BIOS", "SerialNumber"))
                    ?? TryBuildCandidate("ProcessorId", ReadWmiProperty("Win32_Processor", "ProcessorId"))
                    ?? TryBuildCandidate("MachineGuid", ReadMachineGuid())
                    ?? TryBuildCandidate("SystemVolumeSerial", ReadSystemVolumeSerial())
                    ?? TryBuildCandidate("PrimaryMac", ReadPreferredMacAddress())
                    ?? BuildEnvironmentFallback();

                Logger.Info("机器识别码已就绪，主来源: " + _cached.SourceSummary);
                return _cached;
            }
        }
        /// <summary>
        /// Re-reads the disk and MAC values on every call; only the DeviceId comes from the cache.
        /// The "disk=" and "mac=" prefixes separate the two hashes even when both inputs are equal.
        /// </summary>
        public static MachineSecuritySnapshot GetSecuritySnapshot()
        {
            MachineIdentityInfo identity = GetCurrent();
            string diskSerial = NormalizeComponent(ReadSystemDiskPhysicalSerial());
            string macAddress = NormalizeComponent(ReadPreferredMacAddress());

            return new MachineSecuritySnapshot
            {
                DeviceId = identity != null ? (identity.DeviceId ?? string.Empty) : string.Empty,
                DeviceIdSource = identity != null ? (identity.SourceSummary ?? string.Empty) : string.Empty,
                DiskIdHash = string.IsNullOrWhiteSpace(diskSerial)
                    ? string.Empty
                    : ComputeSha256Hex("disk=" + diskSerial),
                MacHash = string.IsNullOrWhiteSpace(macAddress)
                    ? string.Empty
                    : ComputeSha256Hex("mac=" + macAddress)
            };
        }
        /// <summary>
        /// Returns null when the value normalizes to empty, which lets the ?? chain move on to the
        /// next source.
        /// </summary>
        private static MachineIdentityInfo TryBuildCandidate(string sourceName, string rawValue)
        {
            string normalized = NormalizeComponent(rawValue);
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }

            return new MachineIdentityInfo
            {
                DeviceId = ComputeShortSha256(sourceName + "=" + normalized),
                SourceSummary = sourceName
            };
        }

        /// <summary>
        /// Built from the machine name, domain, system directory and OS version string. It changes
        /// if any of these change, so it is the least stable source.
        /// </summary>
        private static MachineIdentityInfo BuildEnvironmentFallback()
        {
            Logger.Warn("未能读取稳定硬件标识，已回退到环境特征生成机器识别码。");
            return new MachineIdentityInfo
            {
                DeviceId = ComputeShortSha256("EnvironmentFallback=" + BuildEnvironmentFallbackSeed()),
                SourceSummary = "EnvironmentFallback"
            };
        }

        /// <summary>
        /// Tries the 64-bit registry view first so that a 32-bit process is not redirected under
        /// WOW6432Node. The 32-bit and default views follow as fallbacks.
        /// </summary>
        private static string ReadMachineGuid()
        {
            string value = ReadRegistryMachineGuid(RegistryView.Registry64);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = ReadRegistryMachineGuid(RegistryView.Registry32);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return ReadRegistryMachineGuid(RegistryView.Default);
        }

        /// <summary>
        /// Any registry error, or a missing key or value, returns an empty string instead of
        /// throwing.
        /// </summary>
        private static string ReadRegistryMachineGuid(RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey cryptography = root.OpenSubKey(MachineGuidRegistryPath))
                {
                    if (cryptography == null)
                    {
                        return string.Empty;
                    }

                    object machineGuid = cryptography.GetValue("MachineGuid");
                    return machineGuid == null ? string.Empty : Convert.ToString(machineGuid, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The class and property names are concatenated straight into WQL. Only the first instance
        /// with a non-null value is used, and any error returns an empty string.
        /// </summary>
        private static string ReadWmiProperty(string className, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(propertyName))
            {
                return string.Empty;
            }

            try
            {
                string query = "SELECT " + propertyName + " FROM " + className;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject managementObject in results)
                    {
                        try
                        {
                            object rawValue = managementObject[propertyName];
                            if (rawValue != null)
                            {
                                return Convert.ToString(rawValue, CultureInfo.InvariantCulture);
                            }
                        }
                        finally
                        {
                            // Each ManagementObject is disposed, including the one returned from,
                            // because the finally block runs on return.
                            managementObject.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks from the system drive letter to its partitions, then to their physical disks, via
        /// WMI associations. Returns the first non-blank serial found, or an empty string on any
        /// failure.
        /// </summary>
        private static string ReadSystemDiskPhysicalSerial()
        {
            try
            {
                string systemDriveId = GetSystemDriveId();
                if (string.IsNullOrWhiteSpace(systemDriveId))
                {
                    return string.Empty;
                }

                // The drive id (for example "C:") is escaped for the single-quoted WQL key value.
                string logicalDiskPath = "Win32_LogicalDisk.DeviceID='" + EscapeWmiString(systemDriveId) + "'";
                string partitionQuery = "ASSOCIATORS OF {" + logicalDiskPath + "} WHERE AssocClass=Win32_LogicalDiskToPartition";
                using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher(partitionQuery))
                using (ManagementObjectCollection partitions = partitionSearcher.Get())
                {
                    foreach (ManagementObject partition in partitions)
                    {
                        try
                        {
                            string partitionPath = partition.Path == null ? string.Empty : partition.Path.RelativePath;
                            if (string.IsNullOrWhiteSpace(partitionPath))
                            {
                                continue;
                            }

                            string diskDriveQuery = "ASSOCIATORS OF {" + partitionPath + "} WHERE AssocClass=Win32_DiskDriveToDiskPartition";
                            using (ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(diskDriveQuery))
                            using (ManagementObjectCollection disks = diskSearcher.Get())
                            {
                                foreach (ManagementObject disk in disks)
                                {
                                    try
                                    {
                                        string diskSerial = ReadDiskDriveSerial(disk);
                                        if (!string.IsNullOrWhiteSpace(diskSerial))
                                        {
                                            return diskSerial;
                                        }
                                    }
                                    finally
                                    {
                                        disk.Dispose();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            partition.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers Win32_DiskDrive.SerialNumber. If that is blank or throws, it looks the disk up
        /// in Win32_PhysicalMedia by DeviceID.
        /// </summary>
        private static string ReadDiskDriveSerial(ManagementObject disk)
        {
            if (disk == null)
            {
                return string.Empty;
            }

            try
            {
                // A null SerialNumber property is treated as absent rather than as an error.
                object rawSerial = disk.Properties["SerialNumber"] != null ? disk["SerialNumber"] : null;
                string serial = rawSerial == null ? string.Empty : Convert.ToString(rawSerial, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(serial))
                {
                    return serial;
                }
            }
            catch
            {
            }

            try
            {
                string deviceId = disk.Properties["DeviceID"] != null ? Convert.ToString(disk["DeviceID"], CultureInfo.InvariantCulture) : string.Empty;
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    return ReadPhysicalMediaSerial(deviceId);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches the PhysicalMedia Tag to the disk DeviceID after normalization, so that
        /// differences in case and slash direction do not prevent a match.
        /// </summary>
        private static string ReadPhysicalMediaSerial(string diskDeviceId)
        {
            if (string.IsNullOrWhiteSpace(diskDeviceId))
            {
                return string.Empty;
            }

            try
            {
                string normalizedTarget = NormalizeWmiDevicePath(diskDeviceId);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Tag, SerialNumber FROM Win32_PhysicalMedia"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject physicalMedia in results)
                    {
                        try
                        {
                            string tag = physicalMedia.Properties["Tag"] != null ? Convert.ToString(physicalMedia["Tag"], CultureInfo.InvariantCulture) : string.Empty;
                            if (!string.Equals(NormalizeWmiDevicePath(tag), normalizedTarget, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            object rawSerial = physicalMedia.Properties["SerialNumber"] != null ? physicalMedia["SerialNumber"] : null;
                            if (rawSerial != null)
                            {
                                return Convert.ToString(rawSerial, CultureInfo.InvariantCulture);
                            }
                        }
                        finally
                        {
                            physicalMedia.Dispose();
                        }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        private static string GetSystemDriveId()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                // Example: "C:\" becomes "C:", the form expected by Win32_LogicalDisk.DeviceID.
                return string.IsNullOrWhiteSpace(root) ? string.Empty : root.TrimEnd('\\');
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for the
        /// quotes are not doubled again.
        /// </summary>
        private static string EscapeWmiString(string value)
        {
            return string.IsNullOrEmpty(value)
                ? string.Empty
                : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string NormalizeWmiDevicePath(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().Replace('/', '\\').ToUpperInvariant();
        }

        /// <summary>
        /// The volume serial changes when the volume is reformatted, so it ranks below the hardware
        /// sources.
        /// </summary>
        private static string ReadSystemVolumeSerial()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrWhiteSpace(root))
                {
                    return string.Empty;
                }

                uint serial;
                uint maximumComponentLength;
                uint fileSystemFlags;
                bool ok = GetVolumeInformation(
                    root,
                    null,
                    0,
                    out serial,
                    out maximumComponentLength,
                    out fileSystemFlags,
                    null,
                    0);
                if (!ok)
                {
                    return string.Empty;
                }

                // Formatted as 8 uppercase hex digits. For example, 0x1A2B gives "00001A2B".
                return serial.ToString("X8", CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sorting ordinally and taking the smallest value gives the same choice regardless of the
        /// order in which interfaces are enumerated.
        /// </summary>
        private static string ReadPreferredMacAddress()
        {
            try
            {
                List<string> candidates = new List<string>();
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++)
                {
                    NetworkInterface nic = interfaces[i];
                    if (!IsLikelyPhysicalInterface(nic))
                    {
                        continue;
                    }

                    PhysicalAddress address = nic.GetPhysicalAddress();
                    if (address == null)
                    {
                        continue;
                    }

                    string normalized = NormalizeComponent(address.ToString());
                    // Requires at least 12 characters, the length of a 6-byte address in hex, so
                    // shorter hardware addresses are dropped.
                    if (!string.IsNullOrEmpty(normalized) && normalized.Length >= 12)
                    {
                        candidates.Add(normalized);
                    }
                }

                if (candidates.Count == 0)
                {
                    return string.Empty;
                }

                candidates.Sort(StringComparer.Ordinal);
                return candidates[0];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only Ethernet and Wi-Fi types, then rejects names that contain any of the
        /// markers. The match is by substring, so "TAP" also rejects any name containing those
        /// letters.
        /// </summary>
        private static bool IsLikelyPhysicalInterface(NetworkInterface nic)
        {
            if (nic == null)
            {
                return false;
            }

            switch (nic.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.Wireless80211:
                    break;
                default:
                    return false;
            }

            string identity = ((nic.Description ?? string.Empty) + " " + (nic.Name ?? string.Empty)).ToUpperInvariant();
            string[] blockedMarkers = new string[]
            {
                "VIRTUAL",
                "VMWARE",
                "HYPER-V",
                "VETHERNET",
                "BLUETOOTH",
                "LOOPBACK",
                "TUNNEL",
                "DOCKER",
                "TAP",
                "VPN",
                "MINIPORT"
            };

            for (int i = 0; i < blockedMarkers.Length; i++)
            {
                if (identity.IndexOf(blockedMarkers[i], StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uppercases the value and keeps only letters and digits. A result shorter than 4
        /// characters, or a placeholder, becomes empty. For example, " ab-12:cd " becomes "AB12CD".
        /// </summary>
        private static string NormalizeComponent(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim().ToUpperInvariant();
            StringBuilder builder = new StringBuilder(trimmed.Length);
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }

            string normalized = builder.ToString();
            if (normalized.Length < 4 || IsPlaceholderValue(normalized))
            {
                return string.Empty;
            }

            return normalized;
        }

        private static bool IsPlaceholderValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            // Values made entirely of 0s or entirely of Fs are treated as unset. Example:
            // "00000000".
            if (AllCharsEqual(value, '0') || AllCharsEqual(value, 'F'))
            {
                return true;
            }

            // Markers are matched as substrings of the normalized, space-free value. A real serial
            // containing "NONE" or "NULL" is therefore also rejected.
            string[] markers = new string[]
            {
                "TOBEFILLEDBYOEM",
                "TOBEFILLED",
                "DEFAULTSTRING",
                "SYSTEMSERIALNUMBER",
                "UNKNOWN",
                "UNSPECIFIED",
                "NOTAPPLICABLE",
                "NONE",
                "NULL"
            };

            for (int i = 0; i < markers.Length; i++)
            {
                if (value.IndexOf(markers[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool AllCharsEqual(string value, char expected)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != expected)
                {
                    return false;
                }
            }

            return true;
        }

        private static string BuildEnvironmentFallbackSeed()
        {
            return string.Join("|", new string[]
            {
                NormalizeComponent(Environment.MachineName),
                NormalizeComponent(Environment.UserDomainName),
                NormalizeComponent(Environment.SystemDirectory),
                NormalizeComponent(Environment.OSVersion.VersionString)
            });
        }

        /// <summary>
        /// Keeps only the first 16 bytes of SHA-256, giving 32 hex characters. Changing the length
        /// changes every stored DeviceId.
        /// </summary>
        private static string ComputeShortSha256(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(32);
                for (int i = 0; i < 16 && i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        private static string ComputeSha256Hex(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }
    }
}
