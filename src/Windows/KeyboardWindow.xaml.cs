namespace Belvero.Windows
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Source;
    public partial class KeyboardWindow : Window
    {
        private DispatcherTimer TimerMoveWindow;

        /// <summary>
        /// Kezdeményezzük új tranzakció indítását.
        /// </summary>
        /// <param name="amount">Az elérendő cél, mennyi pénzt kell behelyezni. Cent egységben értendő: 200 Forint = 20000</param>
        public delegate void PaymentRequestHandler(int amount);

        /// <summary>
        /// Broadcast üzenet, ha bárki érdeklődik felhasználói tranzakció indítása iránt.
        /// Előfordulhat hogy nem csak felhasználó kezdeményezi.
        /// </summary>
        public event PaymentRequestHandler OnPaymentRequest;

        /// <summary>
        /// Billentyűzeten a C/AC gomb tartalmát C értékre állítja.
        /// </summary>
        private void BtnACtoC()
        {
            // "C" marks that digits were typed, so the next C/AC press deletes one digit instead
            // of clearing.
            BtnC_AC.Content = "C";
        }

        /// <summary>
        /// Billentyűrol gomb start kódjára. Beszúrja a full tartalmába a karaktert.
        /// Ha a displayben az érték 0,00 és számot nyomtak le akkor a 0 törlődik.
        /// negative prefix be lesz szúrva a ',' elé. Max és Min érték esetén a setter nem engedi belépni az értéket.
        /// </summary>
        /// <param name="n">Szám amit szúrjunk be a full értékbe</param>
        private void InsertCharacter(char n)
        {

            string filteredValue = Lbl_Display.Text;
            string decimalValue = "";
            foreach (char c in filteredValue) if (c != ',') decimalValue += c;

            decimalValue += n;
            // Only one leading zero is dropped per call, which keeps the digit count steady while
            // the amount is short. Example: "0,05" plus '7' gives "0057", then "057", shown as
            // "0,57"; "1,23" plus '4' gives "12,34".
            if (decimalValue[0] == '0') decimalValue = decimalValue.Remove(0, 1);
            else if (decimalValue[0] == '-' && decimalValue[1] == '0') decimalValue = decimalValue.Remove(1, 1);
            // This needs at least two digits, which holds because the display always has the
            // "d,dd" form.
            decimalValue = decimalValue.Insert(decimalValue.Length - 2, ",");

            Lbl_Display.Text = decimalValue;
        }

        /// <summary>
        /// A billentyűzetben használt mentések és beállítások. Ezt köldük be a MainWindow felé hogy azt tölthesse ki.
        /// </summary>
        public KeyboardParams Params { get; private set; }

        /// <summary>
        /// Kell e bezárni a billentyűzetet az alkalmazás bezáródásakor?
        /// </summary>
        public bool CloseRequest { get; set; }

        /// <summary>
        /// Inicializálja a window-ot és a billentyűzet beállításait.
        /// </summary>
        public KeyboardWindow()
        {
            // Params is assigned before DataContext, so the FontSize bindings find it when they
            // first resolve.
            Params = new KeyboardParams();
            
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Betölti a beállításokat illetve az esemény kezelőket
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Params.LoadSettings();

            TimerMoveWindow = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            TimerMoveWindow.Tick += TimerMoveWindow_Tick;

            // These are attached only after LoadSettings, so position and size changes before
            // Loaded don't overwrite the stored values.
            LocationChanged += KeyboardWindow_LocationChanged;
            SizeChanged += KeyboardWindow_SizeChanged;
        }


        /// <summary>
        /// Elmenti a billentyűzet új helyzetét a settings.json fileba.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KeyboardWindow_LocationChanged(object sender, EventArgs e)
        {
            try
            {
                // This runs on every position change, so a drag saves the settings on each step.
                Params.X = Left;
                Params.Y = Top;
                Params.SaveSettings();

            }
            catch (Exception error)
            {
                LogService.WriteLog(LogService.Levels.Error, $"Failed to store keyboard location settings: {error.Message}");
            }

        }

        /// <summary>
        /// Átméreteződött. Frissítjük a font méreteket illetve elmentjük mindezt a settings.json fileba.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KeyboardWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                Params.Width = Width;
                Params.Height = Height;
                // Font sizes scale with height. At Height 500 the display and digits get 80, AC
                // 40, label text 44 and label amount 64.
                Params.FontSizeDisplay = Height * .16;
                Params.FontSizeAC = Params.FontSizeDisplay / 2;
                Params.FontSizeNum = Height * .16;
                Params.FontSizeComma = Height * .16;
                Params.FontSizeLabelText = Params.FontSizeDisplay / 2 * 1.1;
                Params.FontSizeLabelAmount = Params.FontSizeDisplay / 2 * 1.6;

                Params.SaveSettings();

            }
            catch (Exception error)
            {
                LogService.WriteLog(LogService.Levels.Error, $"Failed to store keyboard size settings: {error.Message}");
            }
        }


        /// <summary>
        /// A timer stratolása olyankor ha a billentyűzetre kattintunk. Ez a timer azért kell, hogy megakadályozza a kattintást akkor ha mozgatni szeretnénk a billentyűzetet és ezért 
        /// kell nyomva tartani a az egér bal gombját.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e) => this.TimerMoveWindow.Start();

        /// <summary>
        /// Ha elengedik a window-ra való kattintást akkor megáll a timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            TimerMoveWindow.Stop();
            // This removes the drag handler, so moves after release don't call DragMove.
            MouseMove -= Window_MouseMove;
        }

        /// <summary>
        /// Ha nem a gomb lett lenyomva akkor eltoljuk az ablakban a billentyűzetet.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // DragMove throws when the left button isn't down, and the catch swallows that
                // case.
                if (e.LeftButton == MouseButtonState.Pressed) DragMove();
            }
            catch (Exception)
            {
                return;
            }
        }

        private void TimerMoveWindow_Tick(object sender, EventArgs e)
        {
            TimerMoveWindow.Stop();
            // Dragging is enabled only once the button has been held for the 250 ms interval. A
            // quicker release stops the timer in MouseUp, so no drag starts.
            MouseMove += Window_MouseMove;
        }

        /// <summary>
        /// Ha nem nulla akkor displayen az értékre clear. Ha nulla akkor displayen teljesen kitöröljuk a dolgot.
        /// Clear-re állítás és 0,00-ra állítás esetén is a C/AC nevű buttonunk van átnevezve.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnC_AC_Click(object sender, RoutedEventArgs e)
        {
            if (BtnC_AC.Content.ToString() == "C")
            {
                BtnC_AC.Content = "AC";

                string filteredValue = Lbl_Display.Text;
                string decimalValue = "";
                foreach (char c in filteredValue) if (c != ',') decimalValue += c;
                // C removes only the last digit and switches the key back to AC, so a second press
                // clears everything. Example: "12,34" becomes "1,23".
                decimalValue = decimalValue.Remove(decimalValue.Length - 1, 1);
                if (decimalValue.Contains("-"))
                {
                    // This pads back to three digits after the sign: "-0,05" goes "-05", then
                    // "-005", shown as "-0,05".
                    if (decimalValue.Length < 4) decimalValue = decimalValue.Insert(1, "0");
                }
                else if (decimalValue.Length < 3) decimalValue = decimalValue.Insert(0, "0");
                decimalValue = decimalValue.Insert(decimalValue.Length - 2, ",");

                Lbl_Display.Text = decimalValue;
            }
            else
            {
                Lbl_Display.Text = "0,00";
            }
        }

        /// <summary>
        /// Klikkelnek egy numerikus buttonra. Meghívjuk arra a metódusra hogy állítsa a displaynek a C gombként való viselkedését
        /// Illetve beszúrjuk a számjegyet a display értékébe.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Num7_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('7');
        }
        private void Btn_Num8_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('8');
        }
        private void Btn_Num9_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('9');
        }
        private void Btn_Num4_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('4');
        }
        private void Btn_Num5_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('5');
        }
        private void Btn_Num6_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('6');
        }
        private void Btn_Num1_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('1');
        }
        private void Btn_Num2_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('2');
        }
        private void Btn_Num3_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('3');
        }
        private void Btn_Num0_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('0');
        }
        private void Btn_Num00_Click(object sender, RoutedEventArgs e)
        {
            BtnACtoC();
            InsertCharacter('0');
            // Each call drops one leading zero: "0,05" becomes "0,50", then "5,00".
            InsertCharacter('0');
        }
        private void Btn_PlusLess_Click(object sender, RoutedEventArgs e)
        {
            // The sign is only a text prefix, so it can also be set on "0,00"; Pay then sends 0.
            // It does not switch the key to C.
            if (Lbl_Display.Text.Contains("-")) Lbl_Display.Text = Lbl_Display.Text.Remove(0, 1);
            else Lbl_Display.Text = "-" + Lbl_Display.Text;
        }

        /// <summary>
        /// Elindítja a tranzakciót a kinyomtatott érték alapján.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Pay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a subscriber, the press ends in the error dialog and the typed amount
                // stays.
                if (OnPaymentRequest == null) throw new Exception("Payment handler not configured");
                string filteredValue = Lbl_Display.Text;
                string decimalValue = "";
                foreach (char c in filteredValue) if (c != ',') decimalValue += c;
                // The shown text without the comma is the amount in cents: "12,34" gives 1234,
                // "-0,50" gives -50. A value too long for an int makes Convert throw, which lands
                // in the catch below and leaves the display as it was.
                OnPaymentRequest(Convert.ToInt32(decimalValue));
                // Reset and hide run only after the handler returns without throwing, so a failing
                // handler keeps the amount on screen.
                Lbl_Display.Text = "0,00";
                Hide();
            }
            catch (Exception error)
            {
                LogService.WriteLog(LogService.Levels.Error, $"Failed to start transaction from keyboard: {error.Message}");
                MessageBox.Show(error.Message, "Solvano");
            }
        }

        /// <summary>
        /// Bezárás csak akkor engedélyezett, ha CloseRequest be van állítva.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Every close is cancelled until CloseRequest is set, so it has to be set before
            // closing at shutdown.
            if (!CloseRequest) e.Cancel = true;
        }

    }
}
