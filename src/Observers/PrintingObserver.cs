/*
 * Extends printed bills and cash cheques with a QR block and a summary of bonus payments. The
 * constructor first makes sure ChequeContent.json exists in the plugin data folder, writing
 * default text if it is missing, and then subscribes to bill and cash cheque printing according to
 * the settings. Each printing handler builds the QR text from QrUrl, CompanyBranchId and the order
 * guid. MakeQr places a qrcode element between the configured text lines, which it reads from that
 * file on each call. The bill handler can also add a block of order sum, paid bonuses and
 * remainder before the footer; failures are logged and give null instead of a cheque.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;

namespace LormeDor.Plugins.Front.JoinLeader.Observers
{
    public class PrintingObserver : IDisposable
    {
        /// <summary>
        /// Holds the printing subscriptions so that Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        
        public PrintingObserver()
        {
            // Runs before subscribing, so the file MakeQr reads is in place by the first print.
            CreateChequeJson();

            _subscriptions = new CompositeDisposable();

            // One bill subscription serves both the QR and the payment summary; AddQrToBill checks
            // each setting again to decide what to add.
            if (AppSettings.Default.EneblePrintQrBill || AppSettings.Default.EnablePrintPaymentsBill)
            {
                _subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(AddQrToBill));
            }
            
            if (AppSettings.Default.EnablePrintQrCash)
            {
                _subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(AddQrToCash));
            }

            PluginContext.Log.Info($"PrintingObserver started");
        }
        /// <summary>
        /// Returns a cheque whose AfterCheque holds the QR block; for example, QrUrl u, branch 7
        /// and order guid g give the QR text u/7/g.
        /// </summary>
        private CashCheque AddQrToCash(Guid guid)
        {
            try
            {
                CashCheque cheque = new CashCheque();                
                var qr = string.Format("{0}/{1}/{2}", AppSettings.Default.QrUrl, AppSettings.Default.CompanyBranchId, guid);
                XElement xml = new XElement("doc");
                // If MakeQr fails it returns null, XElement.Add ignores null, and the doc element
                // stays empty.
                xml.Add(MakeQr(qr));
                cheque.AfterCheque = xml;
                return cheque;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(string.Format("addToQr{0}", exception));
                return null;
            }
        }

        /// <summary>
        /// Fills AfterFooter with the QR block and BeforeFooter with the payment summary, each only
        /// when its own setting is on; a part that is not set stays null on the returned cheque.
        /// </summary>
        private static BillCheque AddQrToBill(Guid guid)
        {
            try
            {
                BillCheque cheque = new BillCheque();
                var qr = string.Format("{0}/{1}/{2}", AppSettings.Default.QrUrl, AppSettings.Default.CompanyBranchId, guid);                
                XElement xml = new XElement("doc");

                if (AppSettings.Default.EneblePrintQrBill)
                {
                    var line = MakeQr(qr);
                    xml.Add(line);

                    cheque.AfterFooter = xml;

                    PluginContext.Log.Info("QR добавлен.");
                }

                if (AppSettings.Default.EnablePrintPaymentsBill)
                {
                    // The order is fetched again by the guid of the bill being printed.
                    var paymentInfoLine = PreparePaymentInfoBlock(PluginContext.Operations.TryGetOrderById(guid));

                    var xml2 = new XElement("doc");
                    xml2.Add(paymentInfoLine.ToArray());

                    cheque.BeforeFooter = xml2;

                    PluginContext.Log.Info("Сумма платежей добавлена");
                }
                return cheque;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(string.Format("addToQr{0}", exception));
                return null;
            }
        }


        /// <summary>
        /// Takes the plugin's payment type as the first one whose payment system key equals
        /// PaymentProcessor.SystemKey. Example: ResultSum 1000 with a 200 bonus payment and a 500
        /// card payment prints 1000, 200 and 300, because the total subtracts all payments, not
        /// only the bonus ones.
        /// </summary>
        private static List<XElement> PreparePaymentInfoBlock(Resto.Front.Api.Data.Orders.IOrder order)
        {
            var result = new List<XElement>();
            var pluginPaymentType = PluginContext.Operations.GetPaymentTypes()
                .FirstOrDefault(p => PluginContext.Operations.GetPaymentSystemKey(p) == PaymentProcessor.SystemKey);

            // Bills for orders with no bonus payment, or with no payment type of the plugin, get
            // an empty block rather than a zero summary.
            if (!order.Payments.Any(p => p.Type.Id == pluginPaymentType?.Id))
            {
                return result;
            }

            // A centred header line in f2, followed by three label and value pairs.
            result.Add(new XElement("f2", new XElement("center", "Leader")));
            result.Add(new XElement("pair", new XAttribute("left", Resources.OrderSum), new XAttribute("right", order.ResultSum.ToString())));
            result.Add(new XElement("pair", new XAttribute("left", Resources.PayedBonuses), new XAttribute("right", order.Payments.Where(p => p.Type.Id == pluginPaymentType.Id).Sum(p => p.Sum).ToString())));
            result.Add(new XElement("pair", new XAttribute("left", Resources.TotalSum), new XAttribute("right", (order.ResultSum - order.Payments.Sum(p => p.Sum)).ToString())));

            return result;
        }

       
        /// <summary>
        /// Maps each configured line to a centred element named after its font size, f0, f1 or f2.
        /// Any other size is skipped with a warning, so the result can be shorter than the input.
        /// </summary>
        private static List<XElement> MakeTextLinesQr(List<ChequeLine> chequeLines)
        {
            var elements = new List<XElement>();
            foreach (var chequeLine in chequeLines)
            {
                if (chequeLine.FontSize == 0)
                {
                    var elementF0 = new XElement("f0");
                    elementF0.Add(new XElement("center", chequeLine.Text));
                    elements.Add(elementF0);
                }
                else if (chequeLine.FontSize == 1)
                {
                    var elementF1 = new XElement("f1");
                    elementF1.Add(new XElement("center", chequeLine.Text));
                    elements.Add(elementF1);
                }
                else if (chequeLine.FontSize == 2)
                {
                    var elementF2 = new XElement("f2");
                    elementF2.Add(new XElement("center", chequeLine.Text));
                    elements.Add(elementF2);
                }
                else
                {
                    PluginContext.Log.Warn("Размер шрифта в конфигурации должен быть 0, 1 или 2. Проверьте файл конфигурации чеков.");
                }
            }
            return elements;
        }
        /// <summary>
        /// Reads ChequeContent.json on every call, so an edit to the file applies from the next
        /// print without a restart. Returns the lines before, the qrcode element and the lines
        /// after, in that order; a missing file, bad JSON or a missing line list ends in the catch
        /// and returns null.
        /// </summary>
        public static XElement[] MakeQr(string qr)
        {
            try
            {
                ChequeDTO chequeContent;
                using (StreamReader reader = new StreamReader(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ChequeContent.json")))
                {
                    chequeContent = JsonConvert.DeserializeObject<ChequeDTO>(reader.ReadToEnd());
                }

                var elements = new List<XElement>(); //новый список элементов хмл
                elements.AddRange(MakeTextLinesQr(chequeContent.ChequeLinesBefore));
                elements.Add(new XElement("qrcode", qr));
                elements.AddRange(MakeTextLinesQr(chequeContent.ChequeLineAfter));
                PluginContext.Log.Info("QR код успешно сформирован");
                return elements.ToArray();
            }
            catch(Exception ex)
            {
                PluginContext.Log.Error(string.Format("Error in MakeQr {0}", ex));
                return null;
            }
       
        }
        /// <summary>
        /// Writes default content only when the file is missing. An existing file is only
        /// test-parsed, and a parse error shows a message but leaves the file as it is.
        /// </summary>
        private static void CreateChequeJson()
        {
            string pathToFile = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ChequeContent.json"); //путь к файлу ChequeContent.json;
            if (!File.Exists(pathToFile)) //если файла нет
            {
                using (var writer = new StreamWriter(pathToFile, false))
                {
                    // Default layout: nine centred lines before the QR code in font sizes 2, 1 and
                    // 0, and two lines after it.
                    writer.WriteLine(@"{""ChequeLinesBefore"":[{""Text"":""Оплатить счёт"",""FontSize"":2}, {""Text"":""Получить Кэшбэк"",""FontSize"":1}, {""Text"":""Оставить чаевые"",""FontSize"":1}, {""Text"":""Чтобы начислить или списать баллы, "",""FontSize"":0}, {""Text"":""оплатить счёт в один клик и оставить"",""FontSize"":0}, {""Text"":""чаевые - наведите камеру на QR код"",""FontSize"":0},{""Text"":""\n"",""FontSize"":0}, {""Text"":""Scan QR code to pay or leave a tip"",""FontSize"":0},  {""Text"":""\n"",""FontSize"":0}],""ChequeLineAfter"":[{""Text"":""\n"",""FontSize"":0} , {""Text"":""Powered by JoinLeader.RU"",""FontSize"":1}]}");
                }
            }
            else // если есть файл
            {
                try
                {
                    using (StreamReader reader = new StreamReader(pathToFile))
                    {
                        JsonConvert.DeserializeObject<ChequeDTO>(reader.ReadToEnd()); //десериализуем его
                    }
                }
                catch
                {
                    PluginContext.Operations.AddErrorMessage("Error DeserializeObject ChequeContent.json", "JoinLeader");
                    PluginContext.Log.Error("Error DeserializeObject ChequeContent.json");
                }
            }
        }


        /// <summary>
        /// Stops the printing hooks; ChequeContent.json stays on disk.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info("PrintingObserver Disposed");
            _subscriptions.Dispose();
        }
    }
}
