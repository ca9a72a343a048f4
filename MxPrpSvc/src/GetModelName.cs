using Microsoft.Win32;

namespace MxPrpSvc
{
    public class GetModelName
    {
        /// <summary>
        /// The model name saved as ModelName in the service's registry key, else the one WMI reports.
        /// </summary>
        public string GetModelNameFromRegistryOrWMI()
        {
            RegistryKey target = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SELMERIA\MxPrp");
            string modelName = target?.GetValue("ModelName") as string;
            target?.Close();
            return string.IsNullOrEmpty(modelName) ? WMI.GetModelName() : modelName;
        }
    }
}
