/*
 * Looks up a loyalty client for an order. ShowPopup opens the front's extended input dialog with
 * phone, card-number and scan tabs, then passes the entered value to one of three search methods,
 * chosen by the result type. Each search calls HttpClientJoinLeader.SendRequest. On success it
 * deserializes the response body into ClientInfo; otherwise it shows a not-found popup and yields
 * null. The result is both returned and kept in the static ClientInfo field, which ShowPopup
 * resets to null at the start of every call, so a cancel, a failed lookup or an exception never
 * returns an earlier client.
 */
namespace LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient
{
    using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
    using Newtonsoft.Json;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.UI;
    using System;
    using System.Net.Http;

    public class FindClientDialog
    {
        /// <summary>
        /// Result of the latest lookup, shared across calls; it holds null until a search in the
        /// current call succeeds.
        /// </summary>
        public static ClientInfo ClientInfo;

        /// <summary>
        /// The order in Item1 is not read here; only the view manager in Item2 is used, for the
        /// input dialog and the popups.
        /// </summary>
        public static ClientInfo ShowPopup((IOrder, IViewManager) obj)
        {
            ClientInfo = null;
            IInputDialogResult inputDialogResult;

            try
            {
                inputDialogResult = obj.Item2.ShowExtendedInputDialog("Поиск гостя", "", new ExtendedInputDialogSettings
                {
                    EnablePhone = true,
                    TabTitlePhone = Properties.Resources.EnterPhoneNumber,
                    EnableNumericString = true,
                    TabTitleNumericString = Properties.Resources.EnterCardNumber,
                    EnableBarcode = true,
                    TabTitleBarcode = Properties.Resources.ScanQR
                });

                // A null result means the dialog was dismissed without any input.
                if (inputDialogResult == null)
                {
                    
                    Resto.Front.Api.PluginContext.Log.Info("User press cancel");
                    return null;
                }
                // Each result type is routed to its own search; any other result type is handled
                // like a cancel in the final else branch.
                if (inputDialogResult is PhoneInputDialogResult phoneInputDialogResult)
                {
                    string phone = phoneInputDialogResult.PhoneNumber;
                    Resto.Front.Api.PluginContext.Log.Info("Phone: " + phone);
                    
                    ClientInfo = SearchByPhone(phone, obj.Item2);

                }
                else if (inputDialogResult is StringInputDialogResult stringInputDialogResult)
                {
                    string card = stringInputDialogResult.Result;
                    Resto.Front.Api.PluginContext.Log.Info("Card: " + card);
                    
                    ClientInfo = SearchByCard(card, obj.Item2);

                }
                else if (inputDialogResult is BarcodeInputDialogResult barcodeInputDialogResult)
                {
                    string barcode = barcodeInputDialogResult.Barcode;
                    Resto.Front.Api.PluginContext.Log.Info("Barcode: " + barcode);
                    
                    ClientInfo = SearchByBarcode(barcode, obj.Item2);

                }
                else
                {
                    Resto.Front.Api.PluginContext.Log.Info("User press cancel");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the request or the deserialization lands here and
                // is reported as an authorization error. ClientInfo is still null at this point,
                // because it is assigned only after a search returns.
                obj.Item2.ShowOkPopup(Properties.Resources.FindClint, Properties.Resources.AuthErrorLabel);
                Resto.Front.Api.PluginContext.Log.Error("Ошибка авторизации ", ex);
            }

            return ClientInfo;
        }

        /// <summary>
        /// Запрос на сервер если гость ищется по телефону
        /// </summary>
        /// <param name="phone">Это номер телефона</param>
        /// <param name="vm">Это IViewManager</param>
        /// <returns>ClientInfo</returns>
        private static ClientInfo SearchByPhone(string phone, IViewManager vm)
        {
            ClientInfo clientInfo = null;
            // The plus sign is stripped and sent again as %2b, its URL encoding, because a raw
            // plus in a query string is read as a space; for example +123456 becomes
            // search_value=%2b123456.
            string phoneClear = phone.Replace("+", string.Empty);
            HttpResponseMessage httpResponseMessage = HttpClientJoinLeader.SendRequest("GET", "/api/v1/clients/single?search_value=%2b" + phoneClear, null, JoinLeaderConstans.GetRequest);

            // Any non-success status, not only a missing client, ends in the same not-found popup
            // and a null result.
            if (httpResponseMessage.IsSuccessStatusCode)
            {
                // Result blocks the calling thread until the body is read; a body that does not
                // parse throws here and is caught in ShowPopup.
                clientInfo = JsonConvert.DeserializeObject<ClientInfo>(httpResponseMessage.Content.ReadAsStringAsync().Result);
                Resto.Front.Api.PluginContext.Log.Info("Клиент с номером телефона +" + phoneClear + " был успешно найден");
            }
            else
            {
                vm.ShowOkPopup(Properties.Resources.FindClint, Properties.Resources.ClientNotFound);
                Resto.Front.Api.PluginContext.Log.Info($"Клиент не найден " + httpResponseMessage.Content.ReadAsStringAsync().Result);
            }

            return clientInfo;
        }

        /// <summary>
        /// Запрос если гость ищется по карте
        /// </summary>
        /// <param name="card">Это номер карты лояльности</param>
        /// <param name="vm">IViewManager</param>
        /// <returns>ClientInfo</returns>
        private static ClientInfo SearchByCard(string card, IViewManager vm)
        {
            ClientInfo clientInfo = null;
            // The card number is appended to the query as entered, with no encoding, unlike the
            // phone search.
            HttpResponseMessage httpResponseMessage = HttpClientJoinLeader.SendRequest("GET", "/api/v1/clients/single?search_value=" + card, null, JoinLeaderConstans.GetRequest);

            if (httpResponseMessage.IsSuccessStatusCode)
            {
                clientInfo = JsonConvert.DeserializeObject<ClientInfo>(httpResponseMessage.Content.ReadAsStringAsync().Result);
                Resto.Front.Api.PluginContext.Log.Info("Клиент с номером карты " + card + " был успешно найден " + httpResponseMessage.Content.ReadAsStringAsync().Result);
            }
            else
            {
                vm.ShowOkPopup(Properties.Resources.FindClint, Properties.Resources.ClientNotFound);
                Resto.Front.Api.PluginContext.Log.Info("Клиент с номером карты " + card + " не был найден " + httpResponseMessage.Content.ReadAsStringAsync().Result);
            }

            return clientInfo;
        }

        /// <summary>
        /// Запрос если гость ищется по qr коду 
        /// </summary>
        /// <param name="barcode">Это штрих или qr код</param>
        /// <param name="vm">IViewManager</param>
        /// <returns>ClientInfo</returns>
        private static ClientInfo SearchByBarcode(string barcode, IViewManager vm)
        {
            ClientInfo clientInfo = null;
            // The scanned code is sent in the JSON body of a POST rather than in the query string,
            // and a successful response is parsed into the same ClientInfo shape as the client
            // searches.
            KeyDTO key = new KeyDTO()
            {
                Key = barcode
            };
            HttpResponseMessage httpResponseMessage = HttpClientJoinLeader.SendRequest("POST", "/api/v1/transactions/processScan", key, JoinLeaderConstans.PostRequest);

            if (httpResponseMessage.IsSuccessStatusCode)
            {
                clientInfo = JsonConvert.DeserializeObject<ClientInfo>(httpResponseMessage.Content.ReadAsStringAsync().Result);
                Resto.Front.Api.PluginContext.Log.Info("Клиент по qr - " + barcode + " был успешно найден");
            }
            else
            {
                vm.ShowOkPopup(Properties.Resources.FindClint, Properties.Resources.ClientNotFound);
                Resto.Front.Api.PluginContext.Log.Error("Клиент с qr кодом " + barcode + " не был найден - " + httpResponseMessage.Content.ReadAsStringAsync().Result);
            }

            return clientInfo;
        }
    }
}
