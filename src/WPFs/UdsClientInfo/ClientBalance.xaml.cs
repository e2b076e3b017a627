/*
 * Window that shows a loyalty client's balance and lets the cashier accrue points or write them
 * off for an order. It builds a ClientBalanceViewModel from the order and client data and binds to
 * it. The button handlers hand the bonus operations to the view model and close the window only
 * when those return without throwing; errors go to ExceptionHandler under this window's source
 * name. Cancelling instead removes two cache entries from the order's external data. The withdraw
 * text box is normalized on every change, and an on-screen numeric keyboard can fill it.
 */
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.Properties;
using LormeDor.Plugin.Front.UDS.Ui;
using Get.Component.ExternalDataComponent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static LormeDor.Plugin.Front.UDS.BonusSystemService.OrderBonusesCache;

namespace LormeDor.Plugin.Front.UDS.WPFs.UdsClientInfo
{
    // Interaction logic for ClientBalance.xaml
    public partial class ClientBalance : Window
    {
        private readonly ClientBalanceViewModel _viewModel;
        #region Source passed to UI

        private IOrder _order;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Source name passed to ExceptionHandler so that errors raised from this window can be
        /// told apart.
        /// </summary>
        private readonly string _source = "ClientBalanceWindow";
        public static Dictionary<Guid, bool> IsNumberPhone;
        #endregion

        public ClientBalance(
            IOrder order,
            LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models.ClientInfo clientInfo,
            LormeDor.Plugin.Front.UDS.BonusSystemService.Models.ClientSearchData clientSearchData,
            IOperationService operationService)
        {
            _order = order;
            _operationService = operationService;
            _viewModel = new ClientBalanceViewModel(order, clientInfo, clientSearchData, operationService);
            // DataContext is set before InitializeComponent, so the bindings declared in the XAML
            // resolve against the view model as soon as it loads.
            DataContext = _viewModel;
            InitializeComponent();
        }

        private void BtnAccrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _viewModel.AccruePoints();
                // Close runs only after AccruePoints returns; if it throws, the catch below
                // handles it and the window stays open.
                Close();
            }
            catch (Exception exception)
            {
                ExceptionHandler.Handle(_source, exception, "Something strange happened in AccrueBonusButton");
            }
        }

        private void BtnWriteOff_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as accrual: the window closes inside WriteOff only when the
                // write-off does not throw.
                WriteOff();
            }
            catch (Exception exception)
            {
                ExceptionHandler.Handle(_source, exception, "Something strange happened in WriteOffBonusButton");
            }
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e) /*sender - кнопка*/
        {
            try
            {
                WriteOff();
            }
            catch (Exception exception)
            {
                ExceptionHandler.Handle(_source, exception, "Something strange happened in NextButton");
            }
        }

        /// <summary>
        /// обработчик кнопки "отмена"
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ExternalDataHelper.ExternalDataContains(_order, ClientSearchMenu.ExternalDataOrdersSumCacheKey))
            {
                UdsExternalDataHelper.ExternalDataDelete<(string, PhoneInputDialogResult, decimal, decimal)>(_order, _operationService, ClientSearchMenu.ExternalDataOrdersSumCacheKey);
            }

            // The order is re-read after the first deletion, so the second check runs against its
            // current external data rather than the state captured when the window opened.
            _order = ExternalDataHelper.GetUpdatedOrder(_order);

            if (ExternalDataHelper.ExternalDataContains(_order, ExternalDataOrdersBonusCache))
            {
                UdsExternalDataHelper.ExternalDataDelete<(string, PhoneInputDialogResult, decimal, decimal)>(_order, _operationService, ExternalDataOrdersBonusCache);
            }
            Close();
        }

        private void WriteOff()
        {
            _viewModel.WriteOffPoints();
            Close();
        }

        private void bonusesToWithdrawTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An emptied box is reset to "0.00". Assigning Text raises this handler again, and
            // with rounding on that "0.00" is then cut to "0".
            if (string.IsNullOrEmpty(bonusesToWithdrawTextBox.Text))
            {
                bonusesToWithdrawTextBox.Text = "0.00";
                return;
            }

            // With rounding on, everything from the first dot or comma is dropped, e.g. "12.75" or
            // "12,5" becomes "12". The reassignment re-enters this handler, which then finds no
            // separator and stops.
            if (AppSettings.Default.WriteOffBonusesRounding)
            {
                if (bonusesToWithdrawTextBox.Text.Contains("."))
                {
                    bonusesToWithdrawTextBox.Text = bonusesToWithdrawTextBox.Text.Split('.')[0];
                    return;
                }

                if (bonusesToWithdrawTextBox.Text.Contains(","))
                {
                    bonusesToWithdrawTextBox.Text = bonusesToWithdrawTextBox.Text.Split(',')[0];
                    return;
                }
            }
        }

        private void BtnShowKeyboard_Click(object sender, RoutedEventArgs e)
        {
            NumericKeyboard dialog = null!;

            UiDispatcher.DispatcherCallback(
                () =>
                {
                    var caption = "Введите количество баллов";

                    dialog = new NumericKeyboard(caption, "")
                    {
                        AllowsTransparency = true,
                        Owner = null,
                        Topmost = true,
                    };

                    dialog.ShowDialog();
                }
                );

            // dialog is read right after DispatcherCallback returns, so this relies on the modal
            // ShowDialog having finished by then. A keyboard that was closed leaves the box's text
            // as it was.
            if (dialog.WindowWasClosed)
            {
                bonusesToWithdrawTextBox.Text = bonusesToWithdrawTextBox.Text;
                return;
            }

            // A comma decimal separator is turned into a dot, e.g. 12,5 becomes "12.5", which the
            // TextChanged handler may then round down to "12".
            bonusesToWithdrawTextBox.Text = dialog.InputResult.ToString().Replace(',', '.') ?? "";
        }
    }
}
