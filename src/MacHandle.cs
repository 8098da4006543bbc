/*
 * Reads and writes client-mac-list.txt, one tablet address per line as {1A,2B,3C,4D}.
 * GetClientListFromFile parses up to 60 lines into a 60×4 byte table. TwoDimensionToOneDimension
 * flattens it into the 240-byte array handed to the receiver, and GetMacAddress also renders each
 * row as 1A-2B-3C-4D. GetHaveMacList drops the all-zero rows left by unused slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QualaRix
{
    public class MacHandle
    {
        internal static string addressListPath = "client-mac-list.txt";
        /// <summary>
        /// Resolved against the application base directory, so it does not depend on the working
        /// directory.
        /// </summary>
        internal static string path = Path.Combine(AppContext.BaseDirectory, addressListPath);

        public static void WriteEmpty()
        {
            File.WriteAllText(path, "");
        }

        /**
* 从文件中获取mac地址并转换成字符串集合和字节集合
* @param arrayMacList 输出形参，字节数组
* @return 字符串数组
*               
* */
        internal static string[] GetMacAddress(out byte[] arrayMacList)
        {
            byte[,] defaultClientArray = GetClientListFromFile(path);
            if (defaultClientArray == null)
            {
                arrayMacList = null;
                return null;
            }
            byte[] clientArrayTemp = TwoDimensionToOneDimension(defaultClientArray);

            // Always 60 entries, one per row, including zero rows for unused slots.
            string[] strArrayClientMac = new string[clientArrayTemp.Length / 4];
            for (int i = 0; i < clientArrayTemp.Length / 4; i++)
            {
                strArrayClientMac[i] = clientArrayTemp[i * 4].ToString("X2") + "-" + clientArrayTemp[i * 4 + 1].ToString("X2") + "-" + clientArrayTemp[i * 4 + 2].ToString("X2") + "-" + clientArrayTemp[i * 4 + 3].ToString("X2");
            }
            arrayMacList = clientArrayTemp;
            return strArrayClientMac;
        }

        /**
         * 从mac文件中获取mac地址
         * @param path 
         * @return 二维数组
        */
        public static byte[,] GetClientListFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            // Rows past the file's last line stay zero. A 61st line overruns the table, and the
            // exception is caught and turned into null.
            byte[,] clientArray = new byte[60, 4];
            StreamReader streamReader = new StreamReader(path, Encoding.ASCII);
            try
            {
                string line;
                int i = 0;

                while ((line = streamReader.ReadLine()) != null)
                {
                    // {1A,2B,3C,4D} becomes "1A 2B 3C 4D" and then four pieces parsed as hex; a
                    // malformed line also ends in null.
                    string[] strArrayClientMac = line.Replace("{", "").Replace("}", "").Replace(",", " ").Split(' ');
                    clientArray[i, 0] = Convert.ToByte(strArrayClientMac[0], 16); //  16进制转换为Byte类型
                    clientArray[i, 1] = Convert.ToByte(strArrayClientMac[1], 16);
                    clientArray[i, 2] = Convert.ToByte(strArrayClientMac[2], 16);
                    clientArray[i, 3] = Convert.ToByte(strArrayClientMac[3], 16);
                    i++;
                }
                Console.WriteLine("clients sum=" + i.ToString());
                return clientArray;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }
        }

        /**
* 二维数组转一维数据
* @param defaultClientArray 二维数组
* @return byte[]
*/
        public static byte[] TwoDimensionToOneDimension(byte[,] defaultClientArray)
        {
            //二维数组转一维数组
            if (defaultClientArray == null) return null;
            byte[] clientArrayTemp = new byte[60 * 4];
            for (int i = 0; i < defaultClientArray.Length; i++)
            {
                // Row-major flattening, so index 5 reads row 1, column 1.
                clientArrayTemp[i] = defaultClientArray[i / 4, i % 4];
            }
            return clientArrayTemp;
        }

        /// <summary>
        /// 获取文件中的mac 集合
        /// </summary>
        /// <returns></returns>
        public static List<string> GetHaveMacList()
        {
            //------------ 从文件中获取mac地址
            string[] myMac = GetMacAddress(out _);
            if (myMac == null || myMac.Length == 0) return null;
            List<string> myMacList = myMac.ToList();
            // Removes the 00-00-00-00 rows of unused slots; the remaining addresses keep their
            // file order.
            myMacList.RemoveAll(d => d == "00-00-00-00");
            return myMacList;
        }

    }
}
