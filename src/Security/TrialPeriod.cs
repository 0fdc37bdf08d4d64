/*
 * Decides whether a trial is still active by getting the current time from a network time server
 * over UDP and comparing it with a cutoff. A message box appears whenever the answer is false.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Velnefen.Security
{
    public class TrialPeriod
    {
        /// <summary>
        /// Default cutoff used by the parameterless isValid.
        /// </summary>
        private static DateTime limit = new DateTime(2014, 1, 1);

        public static bool isValid() 
        {
            return isValid(limit);            
        }

        public static bool isValid(DateTime l)
        {
            bool bRet = false;
            try
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                UdpClient client = new UdpClient(ep);
                byte[] nData = new byte[48];
                nData[0] = 0xE3;
                nData[1] = 0;
                nData[2] = 6;
                nData[3] = 0xEC;

                // Sends a 48-byte request to UDP port 123 and blocks in Receive until a reply
                // arrives.
                client.Send(nData, nData.GetLength(0), "time.windows.com", 123);
                byte[] recv = client.Receive(ref ep);
                long hh = (long)recv[40];
                long mm = (long)recv[41];
                long ss = (long)recv[42];
                long bb = (long)recv[43];
                // Bytes 40 to 43 form a big-endian seconds count, so 0x01, 0x02, 0x03, 0x04 gives
                // 16909060. This is added to the base below and then shifted by nine hours.
                long rr = ((hh << 24) | (mm << 16) | ((ss << 8) | bb));
                DateTime dd = new DateTime(1900, 1,1);
                dd = dd.AddSeconds(rr);
                dd = dd.AddHours(9);

                // Valid only when that time is strictly earlier than the cutoff.
                if (dd.CompareTo(l) < 0)
                {
                    bRet = true;
                }
            }
            catch (SocketException se)
            { 
                Console.WriteLine(se);
            }
            finally
            {
                // A caught SocketException leaves bRet false, so the message also appears then.
                if (!bRet)
                {
                    MessageBox.Show("本評価ソフトが試用期間を過ぎておりますので、" + Environment.NewLine + "継続で使用される場合は、開発者にご連絡ください。" + Environment.NewLine + "宜しくお願い致します。", "インターネット接続可能な環境が必須です。");
                }
            }

            return bRet;
        }

    }
}
