/*
 * Provides static helpers that share no state apart from two read-only word lists. It computes
 * 64-bit hashes of strings or byte buffers through the shlwapi HashData function, with 0 standing
 * for failure. It checks the system hosts file for any of three domain fragments and builds an OS
 * version string. It also decides whether a material name counts as glass or water by matching its
 * words against multilingual lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;


namespace LiveSyncForAutoCAD
{
    public class LiveSyncUtils
    {
        // Hash
        [DllImport("shlwapi.dll", SetLastError = true)]
        private static extern int HashData(IntPtr pbData,uint cbData,IntPtr pbHash,uint cbHash);
 
        /// <summary>
        /// Encodes the string, copies it into unmanaged memory, has HashData fill 8 bytes and reads
        /// them back as a ulong. Any exception, including the one thrown for a null string, yields
        /// 0. So a genuine hash of 0 cannot be told apart from failure.
        /// </summary>
        public static ulong HashString(string str)
        {
            ulong hash = 0;

            try
            {
                byte[] bytesHash = new byte[8];
                // UTF-16LE bytes, two per char for common text: "ab" gives 4 bytes, so sourceSize
                // is 4 and the hash depends on this encoding, not on UTF-8.
                byte[] bytesSource = Encoding.Unicode.GetBytes(str);
                int sourceSize = bytesSource.Length;

                IntPtr hashPtr = Marshal.AllocHGlobal(8);
                IntPtr stringPtr = Marshal.AllocHGlobal(sourceSize);

                Marshal.Copy(bytesSource, 0, stringPtr, sourceSize);

                // HashData returns an HRESULT, so any nonzero value is treated as an error and
                // routed to the catch, which returns 0.
                if (HashData(stringPtr, (uint)sourceSize, hashPtr, 8) != 0)
                {
                    throw new Exception();
                }

                Marshal.Copy(hashPtr, bytesHash, 0, 8);
                Marshal.FreeHGlobal(stringPtr);
                Marshal.FreeHGlobal(hashPtr);

                hash = BitConverter.ToUInt64(bytesHash, 0);
            }
            catch (Exception)
            {
                hash = 0;
            }

            return hash;
        }

        /// <summary>
        /// Hashes the first bufferSize bytes of buffer in the same way as HashString. A bufferSize
        /// larger than the array makes Marshal.Copy throw, so the result is 0, and a smaller one
        /// hashes only that prefix.
        /// </summary>
        public static ulong HashBytes(byte[] buffer, int bufferSize)
        {
            ulong hash = 0;

            try
            {
                byte[] bytesHash = new byte[8];
                IntPtr hashPtr = Marshal.AllocHGlobal(8);
                IntPtr dataPtr = Marshal.AllocHGlobal(bufferSize);

                Marshal.Copy(buffer, 0, dataPtr, bufferSize);

                if (HashData(dataPtr, (uint)bufferSize, hashPtr, 8) != 0)
                {
                    throw new Exception();
                }

                Marshal.Copy(hashPtr, bytesHash, 0, 8);
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(hashPtr);

                hash = BitConverter.ToUInt64(bytesHash, 0);
            }
            catch (Exception)
            {
                hash = 0;
            }

            return hash;
        }

        public static int CheckHosts()
        {
            // returns 
            // -1 no file or no access
            //  0 no matching entry
            //  1 matching entry found

            int status = -1;

            try
            {
                // With a SystemDirectory of C:\Windows\System32 this resolves to
                // C:\Windows\System32\drivers\etc\hosts.
                string hostsPath = Path.Combine(Environment.SystemDirectory, "drivers",
                    "etc", "hosts");

                if (File.Exists(hostsPath))
                {
                    string[] lines = File.ReadAllLines(hostsPath);
                    // Set only after a successful read, so a read failure stays at -1 through the
                    // catch rather than reporting "no match".
                    status = 0;

                    foreach (string line in lines)
                    {
                        var lower = line.ToLower();

                        // Plain substring tests on the lowercased whole line, so lines commented
                        // out with # still count as matches.
                        if (lower.IndexOf("lordero.") != -1 ||
                            lower.IndexOf("lumiontech.") != -1 ||
                            lower.IndexOf("lordero3d.") != -1)
                        {
                            status =  1;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            { 
                status = -1;    
            }

            return status;
        }

        /// <summary>
        /// Prefers "Windows " plus the product version of kernel32.dll and falls back to
        /// Environment.OSVersion when the file is missing or reading it throws.
        /// </summary>
        public static string GetSystemVersionString()
        {            
            string osVersion = "";

            // We get this from the version of kernel32.dll
            try
            {
                var fileVerLoc = Path.Combine(Environment.SystemDirectory, "kernel32.dll");

                if (File.Exists(fileVerLoc))
                {
                    var systemFile = FileVersionInfo.GetVersionInfo(fileVerLoc);
                    // A null ProductVersion still yields "Windows ", which is non-empty and so
                    // skips the fallback.
                    osVersion = string.Format("Windows {0}", systemFile.ProductVersion);
                }
            }
            catch (System.Exception) 
            {
                osVersion = "";
            }

            // else
            if (osVersion.Length == 0)
            {
                osVersion = Environment.OSVersion.ToString();
            }

            return osVersion;
        }

        /// <summary>
        /// Compared whole-word and case-insensitively by IsGlass, so an entry must equal a complete
        /// token of the name, not part of it.
        /// </summary>
        static List<string> glassNames = new List<string>()
        {
            "glass", //English	
	        "vidrio", //Spanish	
	        "verre", //French	
	        "vetro", //Italian	
	        "стекло", //Russian	
	        "玻璃", //ChineseSimplified	
	        "vidro", //Brazilian	
	        "ガラス", //Japanese	
	        "유리", //Korean	
	        "garasu", //Japanese	
	        "glas", //German	
            "szkło", //Polish
        };

        static List<string> waterNames = new List<string>()
        {
            "water",
	        "agua",
	        "wasser",
	        "eau",
	        "acqua",
	        "vatten",
	        "вода",
	        "水",
	        "água",
	        "물",
	        "mizu",
            "woda",
        };

        public static bool IsGlass(string name)
        {
            // Splits on runs of non-word characters: "Blue Glass-01" gives Blue, Glass and 01 and
            // matches, while "Glass_Blue" stays one token because underscore is a word character.
            // A null name throws, and an empty name returns false.
            foreach (string testGlass in Regex.Split(name, @"\W+"))
            {
                foreach (var glassName in glassNames)
                {
                    // Case-insensitive comparison under the current culture.
                    if (String.Compare(glassName, testGlass, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same token matching as IsGlass but against waterNames, e.g. "Pool Water" matches through
        /// its second token.
        /// </summary>
        public static bool IsWater(string name) 
        {
            foreach (string testWater in Regex.Split(name, @"\W+"))
            {
                foreach (var waterName in waterNames)
                {
                    if (String.Compare(waterName, testWater, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
