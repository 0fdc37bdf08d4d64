/*
 * Reads the machine's network interfaces and their physical addresses. ShowNetworkInterfaces
 * prints each interface's description, type and address to the console. The two
 * ChkNetworkInterfaces overloads write the same details to debug output. They return true as soon
 * as an interface's address bytes equal either an array from the caller or an entry in the static
 * _LicensedMac list. Each call enumerates the interfaces afresh, and the only state kept between
 * calls is that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace Velnefen.Security
{
    public class MacAddress
    {
        /// <summary>
        /// Console-only dump that returns nothing and checks no address.
        /// </summary>
        public static void ShowNetworkInterfaces()
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            // Joins the host name and domain name with a dot, so an empty domain leaves a trailing
            // dot.
            System.Console.WriteLine("Interface information for {0}.{1}     ",
                    computerProperties.HostName, computerProperties.DomainName);
            // With no interfaces, prints a notice and stops before the count line.
            if (nics == null || nics.Length < 1)
            {
                System.Console.WriteLine("  No network interfaces found.");
                return;
            }

            System.Console.WriteLine("  Number of interfaces .................... : {0}", nics.Length);
            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                System.Console.WriteLine();
                System.Console.WriteLine(adapter.Description);
                // Underlines the description with '=' characters of the same length.
                System.Console.WriteLine(string.Empty.PadLeft(adapter.Description.Length, '='));
                System.Console.WriteLine("  Interface type .......................... : {0}", adapter.NetworkInterfaceType);
                System.Console.Write("  Physical address ........................ : ");
                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();
                // Prints each byte as two uppercase hex digits joined by hyphens, so bytes 0x00,
                // 0x1A, 0x2B print as "00-1A-2B". An interface with no address prints an empty
                // line.
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    System.Console.Write("{0}", bytes[i].ToString("X2"));
                    // Insert a hyphen after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1)
                    {
                        System.Console.Write("-");
                    }
                }
                System.Console.WriteLine();
            }
        }

        // 引数で指定されたＭＡＣアドレスが存在すれば true、無ければ false を返す。
        public static bool ChkNetworkInterfaces(byte[] mac)
        {
            bool bExist = false;

            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            // Header lines still go to the console, while the details for each interface below go
            // to debug output.
            System.Console.WriteLine("Interface information for {0}.{1}     ",
                        computerProperties.HostName, computerProperties.DomainName);
            // No interfaces means no match, so the result is false.
            if (nics == null || nics.Length < 1)
            {
                Debug.WriteLine("  No network interfaces found.");
                return false;
            }

            System.Console.WriteLine("  Number of interfaces .................... : {0}", nics.Length);
            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();

                Debug.WriteLine("");
                Debug.WriteLine(adapter.Description);

                Debug.WriteLine(string.Empty.PadLeft(adapter.Description.Length, '='));
                Debug.WriteLine("  Interface type .......................... : {0}", adapter.NetworkInterfaceType);
                Debug.Write("  Physical address ........................ : ");

                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    System.Diagnostics.Debug.Write( string.Format("{0}", bytes[i].ToString("X2") ));
                    // Insert a hyphen after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1)
                    {
                        Debug.Write("-");
                    }
                }
                Debug.WriteLine("");

                // SequenceEqual compares contents, so mac must match the interface address in
                // length and byte order, and a null mac throws ArgumentNullException. The first
                // match ends the loop, so later interfaces are neither logged nor checked.
                if (mac.SequenceEqual(bytes))
                {
                    bExist = true;
                    break;
                }
            }

            return bExist;
        }

        /// <summary>
        /// Twelve six-byte addresses accepted by the parameterless ChkNetworkInterfaces, which
        /// compares each one by content.
        /// </summary>
        static List<byte[]> _LicensedMac = new List<byte[]>()
        {
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x01},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x02},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x03},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x04},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x05},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x06},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x07},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x08},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x09},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x0A},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x0B},
            new byte[]{(byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x0C}
        };

        // 登録済みのＭＡＣアドレスが存在すれば true、無ければ false を返す。
        public static bool ChkNetworkInterfaces()
        {
            bool bExist = false;

            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            System.Console.WriteLine("Interface information for {0}.{1}     ",
                        computerProperties.HostName, computerProperties.DomainName);
            // Returns false early, as the other overload does, when no interface exists.
            if (nics == null || nics.Length < 1)
            {
                Debug.WriteLine("  No network interfaces found.");
                return false;
            }

            System.Console.WriteLine("  Number of interfaces .................... : {0}", nics.Length);
            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();

                Debug.WriteLine("");
                Debug.WriteLine(adapter.Description);

                Debug.WriteLine(string.Empty.PadLeft(adapter.Description.Length, '='));
                Debug.WriteLine("  Interface type .......................... : {0}", adapter.NetworkInterfaceType);
                Debug.Write("  Physical address ........................ : ");

                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Display the physical address in hexadecimal.
                    System.Diagnostics.Debug.Write(string.Format("{0}", bytes[i].ToString("X2")));
                    // Insert a hyphen after each byte, unless we are at the end of the 
                    // address.
                    if (i != bytes.Length - 1)
                    {
                        Debug.Write("-");
                    }
                }
                Debug.WriteLine("");

                // Exists with SequenceEqual tests each stored array by content. Contains or ==
                // would compare arrays by reference and never match bytes read from an adapter.
                if (_LicensedMac.Exists(item => item.SequenceEqual(bytes)))
                {
                    bExist = true;
                    // Stops at the first listed address found, leaving later interfaces unlogged.
                    break;
                }
            }

            return bExist;
        }
    }
}
