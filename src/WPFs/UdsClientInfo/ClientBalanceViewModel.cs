/*
 * View model behind the client balance window. Its constructor takes a snapshot of the order and
 * the client: the name, the point balance, the points available for write-off as computed by
 * BonusSystem, the purchase discount and the two availability flags. Of the order, only its id and
 * result sum are kept. The inputed points are held within the available amount, and a change to
 * them or to the discount also announces PointsDiscountTotal. AccruePoints and WriteOffPoints pass
 * the stored values on to BonusSystem.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;

namespace LormeDor.Plugin.Front.UDS.WPFs.UdsClientInfo
{
    public class ClientBalanceViewModel : INotifyPropertyChanged
    {
        private readonly IOperationService _operationService;
        private readonly Guid _orderId;

        private string _clientName;
        private decimal _balance;
        private decimal _inputedPointToWriteOff;
        private decimal _discountSum;
        private readonly decimal _orderResultSum;

        public ClientBalanceViewModel(IOrder order, ClientInfo clientInfo, ClientSearchData clientSearchData, IOperationService operationService)
        {
            _operationService = operationService;
            _orderId = order.Id;
            _orderResultSum = order.ResultSum;

            ClientSearchData = clientSearchData;
            ClientName = clientInfo.User.DisplayName;
            Balance = clientInfo.User.Participant.Points;

            // AvailablePointsToWriteOff must be set before InputedPointsToWriteOff. The setter
            // rejects values above it, so while it is still 0 any positive starting value would be
            // dropped.
            AvailablePointsToWriteOff = BonusSystem.GetPointsToWriteOff(clientInfo, clientSearchData, order);
            InputedPointsToWriteOff = AvailablePointsToWriteOff;

            DiscountAmount = clientInfo.Purchase.DiscountAmount;

            // Because of the &&, BonusSystem.IsPointsWriteOffAvailable is called only when some
            // points are available.
            IsPointsWriteOffAvailable = AvailablePointsToWriteOff > 0 && BonusSystem.IsPointsWriteOffAvailable(clientSearchData, order);
            IsPointsAccrueAvailable = BonusSystem.IsPointsAccrueAvailable(clientInfo);
        }

        public string ClientName
        {
            get { return _clientName; }
            set
            {
                _clientName = value;
                OnPropertyChanged();
            }
        }

        public ClientSearchData ClientSearchData { get; set; }

        public decimal Balance
        {
            get { return _balance; }
            set
            {
                _balance = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; it also serves as the upper bound
        /// checked by the InputedPointsToWriteOff setter.
        /// </summary>
        public decimal AvailablePointsToWriteOff { get; set; }

        public decimal InputedPointsToWriteOff
        {
            get { return _inputedPointToWriteOff; }
            // Out-of-range values are ignored and raise no change notification. For example, with
            // 150 available, setting 200 or -5 keeps the previous value.
            set
            {
                if (value < 0)
                {
                    return;
                }

                if (value > AvailablePointsToWriteOff)
                {
                    return;
                }

                _inputedPointToWriteOff = value;
                OnPropertyChanged();

                NotifyPointsDiscountTotalChanged();
            }
        }

        public decimal DiscountAmount
        {
            get { return _discountSum; }
            set
            {
                _discountSum = value;
                OnPropertyChanged();

                NotifyPointsDiscountTotalChanged();
            }
        }

        /// <summary>
        /// Computed, so it has no field. The two setters raise its change event instead; for
        /// example, 100 points plus a 25 discount shows 125.
        /// </summary>
        public decimal PointsDiscountTotal => InputedPointsToWriteOff + DiscountAmount;

        public bool IsPointsAccrueAvailable { get; set; }

        public bool IsPointsWriteOffAvailable { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void AccruePoints()
        {
            // Accrual passes the available amount, not the inputed one, alongside the discount and
            // the balance.
            BonusSystem.AccrueBonus(
                _orderId,
                _operationService,
                AvailablePointsToWriteOff,
                DiscountAmount,
                Balance,
                ClientName,
                ClientSearchData
            );
        }

        public void WriteOffPoints()
        {
            BonusSystem.WriteOffBonus(
                _orderId,
                _operationService,
                AvailablePointsToWriteOff,
                InputedPointsToWriteOff,
                DiscountAmount,
                Balance,
                ClientName,
                ClientSearchData
            );
        }

        private void NotifyPointsDiscountTotalChanged()
        {
            OnPropertyChanged(nameof(PointsDiscountTotal));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
