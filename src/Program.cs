/*
 * Sets the DWORD value PnPCapabilities on each device instance under one registry device class
 * whose DriverDesc contains a fixed adapter description. Main picks enable or disable from the
 * first argument, and SetRegistryEntries walks HKLM class keys down to the device instance keys.
 * It writes 48 to enable and 56 to disable. Any unexpected exception ends the walk with one error
 * line.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

using System.Security.Principal;

namespace F5521NDISSS
{
    class Program
    {
        /// <summary>
        /// Only an exact, case-sensitive "-disable" as the first argument disables; no arguments or
        /// any other text enables.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("-disable"))
            {
                SetRegistryEntries(false);
            }
            else
            {
                SetRegistryEntries(true);
            }        
        }

        private static void SetRegistryEntries(bool doSet)
        {
            List<string> idList = new List<string>();
            // Subkey names are upper-cased before lookup, so entries added here must be written in
            // upper case to ever match.
            idList.Add("{4D36E972-E325-11CE-BFC1-08002BE10318}");

            try
            {
                // CreateSubKey opens the key writable and creates it if absent; since this is
                // under HKLM, a denied write access surfaces as an exception in the outer catch.
                RegistryKey rkey = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Class");
                if (rkey == null)
                {
                    Console.WriteLine("Failed reading registry entries for MCCI drivers");
                    return;
                }

                string[] subkeys = rkey.GetSubKeyNames();
                foreach (string subkey in subkeys)
                {
                    // Upper-casing makes the GUID comparison case-insensitive, so "{4d36e972-...}"
                    // and "{4D36E972-...}" both match.
                    if (idList.Contains(subkey.ToUpper()))
                    {
                        RegistryKey subKey = rkey.CreateSubKey(subkey);
                        string[] subsubkeys = subKey.GetSubKeyNames();
                        foreach (string subsubkey in subsubkeys)
                        {
                            RegistryKey subSubKey = null;
                            // Instance subkeys that cannot be opened for writing are skipped
                            // rather than aborting the whole scan.
                            try
                            {
                                subSubKey = subKey.CreateSubKey(subsubkey);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            string[] valueNames = subSubKey.GetValueNames();
                            bool found = false;
                            string driverDescName = "";
                            string driverDesc = "";
                            // When DriverDesc is missing, GetValue returns null and ToString
                            // throws; the empty catch leaves driverDesc as "", which never
                            // contains the search text.
                            try
                            {
                                driverDesc = subSubKey.GetValue("DriverDesc").ToString();
                            }
                            catch (Exception)
                            {
                            }
                            // Substring match, so descriptions with extra text around this phrase
                            // also qualify.
                            if (driverDesc.Contains("F5521gw Mobile Broadband Network Adapter (NDIS 5)"))
                            {
                                found = true;
                                driverDescName = driverDesc;
                            }

                            if (found)
                            {
                                if (doSet)
                                {
                                    Console.Write("EnableSS for " + driverDescName + "... ");
                                    // Written as a DWORD; the disable branch writes 56 instead of
                                    // 48 to the same value name.
                                    subSubKey.SetValue("PnPCapabilities", 48, RegistryValueKind.DWord);
                                    Console.WriteLine("Done!");
                                }
                                else
                                {
                                    Console.Write("DisalbeSS for " + driverDescName + "... ");
                                    subSubKey.SetValue("PnPCapabilities", 56, RegistryValueKind.DWord);
                                    Console.WriteLine("Done!");
                                }                            
                            }
                            try
                            {
                                subSubKey.Close();
                            }
                            catch (Exception)
                            {

                            }
                        }
                        try
                        {
                            subKey.Close();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                try
                {
                    rkey.Close();
                }
                catch (Exception)
                {

                }
            } // try
            catch (Exception e)
            {
                // Reached on any failure before or between the per-key catches; remaining subkeys
                // are not processed.
                Console.WriteLine("ERROR: Failed one of the registry entries: " + e.GetType() + "\n" + e.Message);
                return;
            }// catch
        }
    }
}
