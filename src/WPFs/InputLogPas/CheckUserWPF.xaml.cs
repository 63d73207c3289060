/*
 * Staff login window. The entered login and password are posted to the auth endpoint. On success,
 * the token block from the response is written as JSON to authData.json in the plugin data storage
 * directory, replacing any earlier file. After a successful login, and also after a cancel, the
 * user is asked whether to refresh the transport data as well; a yes opens RefreshTRNDataWPF
 * through ShowRefreshTRNDataWPF, and the view manager and receipt printer tuple is passed on
 * unchanged.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas
{
    using LormeDor.Plugins.Front.JoinLeader.SendingRequests.DTOs;
    using LormeDor.Plugins.Front.JoinLeader.WPFs.InputLogPas.DTOs;
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.UI;
    using System;
    using System.Diagnostics;
    using System.Windows;

    /// <summary>
    /// Interaction logic for CheckUserWPF.xaml
    /// </summary>
    public partial class CheckUserWPF : Window
    {
        /// <summary>
        /// Item1 is the view manager used for the popups; the whole tuple is forwarded to the
        /// transport refresh window.
        /// </summary>
        public (IViewManager, Resto.Front.Api.IReceiptPrinter) vm { get; set; }

        public CheckUserWPF((IViewManager, Resto.Front.Api.IReceiptPrinter) obj)
        {
            InitializeComponent();
            vm = obj;
        }

        //Закрываем окно и при вызове ошибки ничего не делаем
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The login window closes first, and the refresh question is then asked even though no
            // login was made.
            Close();
            if (vm.Item1.ShowOkCancelPopup("ApiTransport", Properties.Resources.IikoTrnRefresh))
            {
                ShowRefreshTRNDataWPF.ShowPopup(vm);
            }
            Resto.Front.Api.PluginContext.Log.Info("Данные транспорта не были обновлены");
        }

        private void Keyboard(object sender, RoutedEventArgs e)
        {

            // cmd.exe is started from sysnative so that a 32-bit process reaches the 64-bit system
            // folder, where osk, the Windows on-screen keyboard, lives. The console window is
            // hidden.
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = @"c:\windows\sysnative\cmd.exe",
                Arguments = "/k start osk && exit",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }

        //Обработчик нажатия на кнопку. Берет данные из формы, делает запрос, записывает в сторадж
        private void BtnCheckUser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UserData userData = new UserData
                {
                    login = login.Text,
                    password = password.Text
                };

                var authResponse = HttpClientJoinLeader.SendRequest("POST", "/auth/login/stuff", userData, JoinLeaderConstans.AuthRequest);
                //Если запрос выполнен успешно то записываем данные в файл по пути folder в JSON (перезаписывает файл)
                if (authResponse.IsSuccessStatusCode)
                {
                    // Only the inner data part (access and refresh tokens, company and staff ids)
                    // is serialized again and saved; the outer wrapper is dropped.
                    var deserAnswer = JsonConvert.DeserializeObject<TokenDTO>(authResponse.Content.ReadAsStringAsync().Result);
                    string filePath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "authData.json");
                    var answerJson = JsonConvert.SerializeObject(deserAnswer.Data);

                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filePath, false)) // true - to append data to the file; false - to overwrite the file
                    {
                        writer.WriteLine(answerJson);
                    }

                    Close();
                    vm.Item1.ShowOkPopup(Properties.Resources.Authorization, Properties.Resources.AuthorizationSuccessful);
                    if (vm.Item1.ShowOkCancelPopup("ApiTransport", Properties.Resources.IikoTrnRefresh))
                    {
                        ShowRefreshTRNDataWPF.ShowPopup(vm);
                    }
                    Resto.Front.Api.PluginContext.Log.Info("Авторизация прошла успешно, данные сохранены в EntityStorage");
                }
                // Вызываем ошибку при неудачной авторизации
                else
                {
                    // On a rejected login the window stays open so the user can correct the entry,
                    // unlike the exception path below, which closes it.
                    vm.Item1.ShowOkPopup(Properties.Resources.Authorization, Properties.Resources.AuthorizationWrongData);
                    Resto.Front.Api.PluginContext.Log.Error($"Возникла ошибка при авторизации {authResponse.Content.ReadAsStringAsync().Result}");
                }
            }
            catch (Exception ex)
            {
                Close();
                vm.Item1.ShowOkPopup(Properties.Resources.Authorization, Properties.Resources.AuthorizationWrongData);
                Resto.Front.Api.PluginContext.Log.Error("Возникла ошибка при авторизации", ex);
            }
        }
    }
}
