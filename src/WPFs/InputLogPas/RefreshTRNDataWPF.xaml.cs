namespace LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas
{
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.UI;
    using System;
    using System.IO;
    using System.Windows;

    /// <summary>
    /// Interaction logic for RefreshTRNDataWPF.xaml
    /// </summary>
    public partial class RefreshTRNDataWPF : Window
    {
        public (IViewManager, IReceiptPrinter) vm { get; set; }

        public RefreshTRNDataWPF((IViewManager, IReceiptPrinter) obj)
        {
            InitializeComponent();
            vm = obj;
        }

        //Закрываем окно и при вызове ошибки ничего не делаем
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //Обработчик нажатия на кнопку. Берет данные из формы, делает запрос, записывает в сторадж
        private void BtnCheckUser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var trnData = new WPFs.RefreshTRNData.DTOs.OLAPDataDTO
                {
                    login = login.Text,
                    password = password.Text,
                    URL = textBoxURL.Text
                };
                // Login, password and URL are serialized as one JSON object and written to
                // TRNData.json, replacing any previous content.
                //Записываем строку с данными в файл folder/TRNData.json
                
                string filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TRNData.json");
                using (StreamWriter writer = new StreamWriter(filePath, false)) // true - to append data to the file; false - to overwrite the file
                {
                    writer.WriteLine(JsonConvert.SerializeObject(trnData));
                }

                Close();
                vm.Item1.ShowOkPopup("ApiTransport", Properties.Resources.ApiTransportSuccessfulRefresh);
                Resto.Front.Api.PluginContext.Log.Info("Новые данные записаны в TRNData.json");
            }
            catch (Exception ex)
            {
                // A failed write closes the window. Nothing is saved.
                Close();
                vm.Item1.ShowOkPopup("ApiTransport", Properties.Resources.ApiTransportWrongData);
                Resto.Front.Api.PluginContext.Log.Error($"CheckUser er", ex);
            }
        }
    }
}
