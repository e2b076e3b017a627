/*
 * Collects a money amount from on-screen buttons in a modal WPF window and exposes it through
 * InputResult once the caller sees the dialog result. Every change goes through the private _sum
 * property, whose setter formats the value with Masking and writes it to both value_textBoxt and
 * SumToShow, so the display stays in step with the stored amount. Digit buttons feed AddNumber,
 * which either appends a whole-number digit or, when the dot toggle is on, overwrites the tenths
 * and hundredths digits in turn. The +1/+10/+100/+1000 and cancel buttons assign _sum directly.
 * Apply and Close differ only in DialogResult and WindowWasClosed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LormeDor.Plugin.Front.UDS.Ui
{
    /// <summary>
    /// Interaction logic for NumericKeyboard.xaml
    /// </summary>
    public partial class NumericKeyboard : Window
    {
        /// <summary>
        /// Set only by the Close button, so a caller can tell it apart from Apply; it stays false
        /// after Apply.
        /// </summary>
        public bool WindowWasClosed { get; private set; }

        public NumericKeyboard(string header, string currency = "")
        {
            _currency = currency;
            // Masking cannot run yet because value_textBoxt exists only after InitializeComponent,
            // so the initial text is written here without it.
            SumToShow = $"00.0 {_currency}";
            InitializeComponent();
            // Assigning through the property after InitializeComponent puts "0.00 " plus the
            // currency into the text box.
            _sum = 0;
            txtHeader.Text = header;
        }

        /// <summary>
        /// Holds whatever was entered even when Close was pressed, so callers check DialogResult or
        /// WindowWasClosed before using it.
        /// </summary>
        public decimal InputResult
        {
            get { return _sum; }
        }

        /// <summary>
        /// At this default, a whole sum times 100 still fits in the long that Masking casts to.
        /// </summary>
        private long _maxSum = 9223372036854775;

        public long MaxSum
        {
            get => _maxSum;
            // No check is made here, so any limit can be set, including one below the current sum.
            set => _maxSum = value;
        }

        private decimal _sumCopy;

        private bool _isDotEneble = false;

        /// <summary>
        /// Every write reformats the display; reads return the backing field as is.
        /// </summary>
        private decimal _sum
        {
            get { return _sumCopy; }
            set
            {
                SumToShow = Masking(value);
                _sumCopy = value;
            }
        }

        string _currency = "";

        public string SumToShow = "";

        private bool _isFirst = true;

        private string Masking(decimal sumin)
        {
            if (sumin == 0)
            {
                value_textBoxt.Text = $"0.00 {_currency}";
                return value_textBoxt.Text;
            }

            // Digits past the second decimal are truncated; e.g. 1234567.89 becomes 123456789,
            // giving ".89", then the groups 567, 234 and 1 are prepended to produce "1 234 567.89"
            // plus the currency.
            long sum = ((long)(sumin * 100));

            string sumString;
            // Pads a single-digit cent count, so 5.05 shows ".05" rather than ".5".
            if ((sum % 100) < 10)
            {
                sumString = $".0{(sum % 100)} {_currency}";
            }
            else
            {
                sumString = $".{(sum % 100)} {_currency}";
            }

            sum /= 100;

            if (sum == 0)
            {
                sumString = "0" + sumString;
            }
            else
            {
                // A group below 1000 is the leading group and stays unpadded; inner groups are
                // padded to three digits by AddZeros.
                if (sum < 1000)
                {
                    sumString = $"{(sum % 1000)}{sumString}";
                }
                else
                {
                    sumString = $"{AddZeros(sum % 1000)}{sumString}";
                }

                sum /= 1000;
            }

            // Each further group of three digits is prepended with a space separator.
            while (sum > 0)
            {
                if (sum < 1000)
                {
                    sumString = $"{(sum % 1000)} {sumString}";
                }
                else
                {
                    sumString = $"{AddZeros(sum % 1000)} {sumString}";
                }

                sum /= 1000;
            }

            value_textBoxt.Text = sumString;
            return sumString;
        }

        
        /// <summary>
        /// Left-pads a 0–999 group to three digits, e.g. 7 to "007" and 45 to "045".
        /// </summary>
        private string AddZeros(long intToAdd)
        {
            if(intToAdd < 10)
            {
                return $"00{(intToAdd % 1000)}";
            }

            if (intToAdd < 100)
            {
                return $"0{(intToAdd % 1000)}";
            }

            return $"{(intToAdd % 1000)}";
        }
        private void AddNumber(int number)
        {
            // In decimal mode a digit replaces an existing fractional digit instead of shifting
            // the number left.
            if(_isDotEneble)
            {
                // Current cents, e.g. 34 for 12.34.
                long sum = ((long)(_sum * 100)) % 100;

                // _isFirst alternates between tenths and hundredths on each press, so a third
                // decimal digit overwrites the tenths again.
                if (_isFirst)
                {
                    sum /= 10;
                    if(number != 0)
                    {
                        // Swaps the old tenths digit for the new one: 12.34 with 5 gives 12.34 +
                        // 0.5 − 0.3 = 12.54.
                        _sum += ((decimal)number) / 10 - ((decimal)sum)/10;
                    }
                    else
                    {
                        _sum -= ((decimal)sum) / 10;
                    }
                    


                    _isFirst = false;
                }
                else
                {
                    sum %= 10;
                    if (number != 0)
                    {
                        // Same for hundredths: 12.54 with 7 gives 12.54 + 0.07 − 0.04 = 12.57.
                        _sum += ((decimal)number) / 100 - ((decimal)sum) / 100;
                    }
                    else
                    {
                        _sum -= ((decimal)sum) / 100;
                    }

                    _isFirst = true;
                }

                return;
            }

            // The limit only blocks whole-number digits that would take the sum past it; the +N
            // buttons and fractional entry bypass it.
            if (_sum * 10 + number > _maxSum) return;

            // Zero is replaced outright; otherwise the value shifts one place, e.g. 12 then 3
            // gives 123.
            if(_sum == 0)
            {
                _sum = number;
                return;
            }

            _sum *= 10;
            _sum += number;


        }

        private void button_1_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(1);
        }

        private void button_2_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(2);
        }

        private void button_3_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(3);
        }

        private void button_4_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(4);
        }

        private void button_5_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(5);
        }

        private void button_6_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(6);
        }

        private void button_7_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(7);
        }

        private void button_8_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(8);
        }

        private void button_9_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(9);
        }

        private void button_0_Click(object sender, RoutedEventArgs e)
        {
            AddNumber(0);
        }

        private void button_plus10_Click(object sender, RoutedEventArgs e)
        {
            _sum += 10;
        }

        private void button_plus100_Click(object sender, RoutedEventArgs e)
        {
            _sum += 100;
        }

        private void button_plus1000_Click(object sender, RoutedEventArgs e)
        {
            _sum += 1000;
        }

        /// <summary>
        /// Clears only the amount; the dot mode and _isFirst keep their state.
        /// </summary>
        private void button_cansel_Click(object sender, RoutedEventArgs e)
        {
            _sum = 0;
        }

        private void button_dot_Click(object sender, RoutedEventArgs e)
        {
            BrushConverter brushConverter = new BrushConverter();

            // Toggling does not reset _isFirst, so decimal entry resumes the tenths/hundredths
            // alternation where it stopped; the background colour shows which mode is on.
            _isDotEneble = !_isDotEneble;

            if(_isDotEneble)
            {
                button_dot.Background = (Brush)brushConverter.ConvertFrom("#bfc15c");
            }
            else
            {
                button_dot.Background = (Brush)brushConverter.ConvertFrom("#fefefe");
            }
            
        }

        private void button_plus1_Click(object sender, RoutedEventArgs e)
        {
            _sum += 1;
        }

        private void button_Apply_Click(object sender, RoutedEventArgs e)
        {
            // WPF allows setting DialogResult only on a window opened with ShowDialog, so this
            // handler needs the keyboard shown that way.
            DialogResult = true;
            Close();
        }

        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            WindowWasClosed = true;
            Close();
        }
    }
}
