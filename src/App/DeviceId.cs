/*
 * Holds a device identity: an identifier string plus a list of fingerprints, each pairing a source
 * kind with its hash.
 */
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace App
{
    internal sealed class Fingerprint
    {
        public string kind { get; set; }
        public string hash { get; set; }
    }

    internal sealed class DeviceRecord
    {
        public string DeviceId { get; set; }
        public List<Fingerprint> Fingerprints { get; set; }
    }
}
