/*
 * Settings window for the UDS connection. When updating, it fills the login, password and URL
 * boxes from UDSData.json. Saving writes the boxes back to that file as JSON, replacing its
 * content, and tells the operator the outcome through the view manager.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using Resto.Front.Api;
using Newtonsoft.Json;


namespace LormeDor.Plugin.Front.UDS.WPFs
{
    /// <summary>
    /// Interaction logic for UdsSettingsWpf.xaml
    /// </summary>
    public partial class UdsSettingsWpf : Window
    {
        /// <summary>
        /// The caller's view manager and printer. Only the view manager is used, for the popups
        /// after saving.
        /// </summary>
        public (Resto.Front.Api.UI.IViewManager, Resto.Front.Api.IReceiptPrinter) vm { get; set; }

        /// <summary>
        /// Any error while building the window or reading the file is logged. The constructor still
        /// completes, and the caller shows the window with whatever fields were filled.
        /// </summary>
        public UdsSettingsWpf((Resto.Front.Api.UI.IViewManager, Resto.Front.Api.IReceiptPrinter) obj, bool updateSettings)
        {
            try
            {
                if (updateSettings)
                {
                    InitializeComponent();
                    vm = obj;
                    UDSData data = new UDSData();

                    // Reads the whole file and parses it as UTF-8 JSON, the same way GetUdsData
                    // does.
                    using (FileStream sr = File.OpenRead(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "UDSData.json")))
                    {
                        byte[] array = new byte[sr.Length];
                        sr.Read(array, 0, array.Length);

                        data = JsonConvert.DeserializeObject<UDSData>(System.Text.Encoding.UTF8.GetString(array));
                    }

                    login.Text = data.Login;
                    password.Text = data.Password;
                    textBoxURL.Text = data.Url;
                }
                else
                {
                    InitializeComponent();
                    vm = obj;
                }
                   
            }
            catch(Exception e)
            {
                PluginContext.Log.Error("InitializeComponent er", e);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Saves the three boxes exactly as typed, even when they are empty. The append flag false
        /// makes the writer overwrite the file.
        /// </summary>
        private void BtnCheckUser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string data = JsonConvert.SerializeObject(new UDSData()
                {
                    Login = login.Text,
                    Password = password.Text,
                    Url = textBoxURL.Text
                });

                using (StreamWriter file = new StreamWriter(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "UDSData.json"), false))
                {
                    file.WriteLine(data);
                }

                // In both outcomes the window is closed before the popup is shown.
                Close();

                vm.Item1.ShowOkPopup("Api UDS", "Данные успешно сохранены");
                PluginContext.Log.Info("Новые данные записаны в UDSData.json");

            }
            catch(Exception er)
            {
                Close();

                vm.Item1.ShowOkPopup("Api UDS", "Произошла ошибка при сохранении данных");
                PluginContext.Log.Error("CheckUser er", er);
            }
        }
    }
}
