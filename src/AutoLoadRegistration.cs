using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace zenroZo
{
    /// <summary>
    /// Регистрация автозагрузки: раздел Applications профиля AutoCAD текущего пользователя,
    /// чтобы сборка загружалась при запуске AutoCAD без NETLOAD.
    /// </summary>
    internal static class AutoLoadRegistration
    {
        private const string AppName = "zenroZo";

        public static void Ensure(Editor? ed)
        {
            try
            {
                string root = HostApplicationServices.Current.UserRegistryProductRootKey;
                using var key = Registry.CurrentUser.CreateSubKey(root + @"\Applications\" + AppName);
                key.SetValue("DESCRIPTION", AppName);
                // LOADCTRLS 2: load on AutoCAD start-up.
                key.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                key.SetValue("LOADER", Assembly.GetExecutingAssembly().Location);
                key.SetValue("MANAGED", 1, RegistryValueKind.DWord);
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage("\n[zenroZo] Автозагрузка не зарегистрирована: " + ex.Message);
            }
        }
    }
}
