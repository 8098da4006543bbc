/*
 * Reports whether a USB device with the vendor and product ids held in DataPassByStaticField is
 * present; a null lookup result counts as absent.
 */
using System.Management;
using Whl.Tool;

namespace QualaRix
{
    public class MyContrlHandle
    {
        /// <summary>
        /// 检查Whl.udf encrypt 控件的dongle 否插入
        /// </summary>
        /// <returns></returns>
        public static bool CheckDongleIsInsert()
        {
            string devicePath = USB.WhoPnPEntity(DataPassByStaticField.vid_value2, DataPassByStaticField.pid_value2);
            if (devicePath == null)
            {
                return false;
            }
            return true;
        }
    }
}
