/*
 * Reads hardware and OS details through WMI. GetMachineCodeString joins "PC", the product UUID and
 * the processor id; a failed query leaves its part empty, so the result can be just "PC".
 * GetDeviceModelString returns the OS caption or "Windows" on failure. GetCPUInfo lists every
 * property of every processor instance as Name:Value lines.
 */
using System.Linq;
using System.Text;
using System.Management;

namespace ObroLio.Resources.Helper
{
    public class MachineCode
    {
        /// <summary>
        /// 获取机器码字符串
        /// </summary>
        /// <returns>机器码</returns>
        public static string GetMachineCodeString()
        {
            string strCpuID = string.Empty, strBoardID = string.Empty;
            try
            {
                using (var mclass = new ManagementObjectSearcher("select * from Win32_ComputerSystemProduct"))
                {
                    var s = mclass.Get();
                    foreach (ManagementObject mo in s)
                    {
                        // With several instances, the last UUID read is kept.
                        strBoardID = $"{mo["UUID"]}";
                    }
                }
            }
            catch
            {

            }
            #region//获取cpu序列号
            strCpuID = string.Empty;
            try
            {
                using (var cimObject = new ManagementClass("Win32_Processor"))
                {
                    var moc = cimObject.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        // On a machine with several processors, only the last instance's id ends
                        // up in the code.
                        strCpuID = $"{mo.Properties["ProcessorId"].Value}";
                        mo.Dispose();
                    }
                }
            }
            catch
            {

            }
            #endregion
            return "PC" + strBoardID + strCpuID;
        }

        public static string GetDeviceModelString()
        {
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");


                var os = mos.Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                // If the query returns no rows, os is null and an empty string comes back instead
                // of "Windows".
                return $"{os}";
            }
            catch
            { 
            
            }
            return "Windows";
        }

        /// <summary>
        /// Has no exception handling, so a WMI failure reaches the caller. Each property ends with
        /// CRLF.
        /// </summary>
        public static string GetCPUInfo()
        {
            StringBuilder cpuInfo = new StringBuilder();

            // 创建 ManagementClass 对象来查询 Win32_Processor 类的所有实例
            ManagementClass managementClass = new ManagementClass("Win32_Processor");

            // 获取所有实例
            foreach (ManagementObject managementObject in managementClass.GetInstances())
            {
                // 遍历每个实例的属性
                foreach (PropertyData property in managementObject.Properties)
                {
                    // 将属性名和属性值添加到字符串中
                    cpuInfo.Append($"{property.Name}:{property.Value}\r\n");
                }
            }

            // 返回 CPU 信息
            return cpuInfo.ToString();
        }
    }
}
