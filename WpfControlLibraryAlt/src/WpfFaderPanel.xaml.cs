/*
 * Runs a button panel from four public flags. Click handlers toggle the flags, UpdateUI repaints
 * the buttons from them, and then a bubbling routed event is raised for the button. Because
 * handlers always change flags, then repaint, then raise, a listener sees the new state both in
 * the fields and on screen. The constructor copies the XAML-named controls into public fields so
 * outside code can read the text boxes and buttons. The SELL, BUY and GO/STOP flags are linked
 * through gb_enable_all, and gn_delete_passed can suspend that link.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfControlLibraryAlt
{
	/// <summary>
	/// Interaction logic for WpfFaderPanel.xaml
	/// </summary>
	public partial class WpfFaderPanel : UserControl
	{
		/// <summary>
		/// Registered with this class as owner. UserControl_MouseDown raises it on any press on the
		/// control.
		/// </summary>
		public static RoutedEvent EvtMouseDown = EventManager.RegisterRoutedEvent("MouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		/// <summary>
		/// Wraps AddHandler and RemoveHandler so callers can subscribe with += or from XAML. Each
		/// Handler* event below follows the same pattern.
		/// </summary>
		public event RoutedEventHandler HandlerMouseDown
		{
			add { AddHandler(EvtMouseDown, value); }
			remove { RemoveHandler(EvtMouseDown, value); }
		}
		public static RoutedEvent EvtBtnSell = EventManager.RegisterRoutedEvent("Click_Sell", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnSell
		{
			add { AddHandler(EvtBtnSell, value); }
			remove { RemoveHandler(EvtBtnSell, value); }
		}
		public static RoutedEvent EvtBtnBuy = EventManager.RegisterRoutedEvent("Click_Buy", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnBuy
		{
			add { AddHandler(EvtBtnBuy, value); }
			remove { RemoveHandler(EvtBtnBuy, value); }
		}
		public static RoutedEvent EvtBtnStop = EventManager.RegisterRoutedEvent("Click_Stop", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnStop
		{
			add { AddHandler(EvtBtnStop, value); }
			remove { RemoveHandler(EvtBtnStop, value); }
		}
		public static RoutedEvent EvtBtnAbsolute = EventManager.RegisterRoutedEvent("Click_Absolute", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnAbsolute
		{
			add { AddHandler(EvtBtnAbsolute, value); }
			remove { RemoveHandler(EvtBtnAbsolute, value); }
		}
		public static RoutedEvent EvtBtnSpikeSize = EventManager.RegisterRoutedEvent("Click_SpikeSize", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnSpikeSize
		{
			add { AddHandler(EvtBtnSpikeSize, value); }
			remove { RemoveHandler(EvtBtnSpikeSize, value); }
		}
		public static RoutedEvent EvtBtnCloseHalf = EventManager.RegisterRoutedEvent("Click_CloseHalf", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfFaderPanel));
		public event RoutedEventHandler HandlerBtnCloseHalf
		{
			add { AddHandler(EvtBtnCloseHalf, value); }
			remove { RemoveHandler(EvtBtnCloseHalf, value); }
		}
		/// <summary>
		/// Public aliases of the XAML-named controls, assigned in the constructor.
		/// </summary>
		public TextBox gtxt_minentry_sell;
		public TextBox gtxt_maxentry_sell;
		public TextBox gtxt_minentry_buy;
		public TextBox gtxt_maxentry_buy;
		public TextBox gtxt_sl;
		public TextBox gtxt_tp;
		public TextBox gtxt_size;
		public Button gbtn_sell;
		public Button gbtn_buy;
		public Button gbtn_stop;
		public Button gbtn_absolute;
		public Button gbtn_spikesize;
		public Button gbtn_closehalf;
		/// <summary>
		/// Read by UpdateUI. The sell and buy flags color their buttons, gb_enable_all switches the
		/// stop button between STOP and GO, and gb_absolute picks whether Price or Spike Size is
		/// highlighted.
		/// </summary>
		public bool gb_enable_sell = false;
		public bool gb_enable_buy = false;
		public bool gb_enable_all = false;
		public bool gb_absolute = false;
		/// <summary>
		/// Values 0 and 2 behave alike here. While it is 1, SELL and BUY clicks leave gb_enable_all
		/// alone, and the STOP/GO click changes only gb_enable_all. This class never assigns 1.
		/// </summary>
		public int gn_delete_passed = 0;
		public WpfFaderPanel()
		{
			// Must run first, because it creates the named controls copied below.
			InitializeComponent();

			gtxt_minentry_sell = txt_minentry_sell;
			gtxt_maxentry_sell = txt_maxentry_sell;
			gtxt_minentry_buy = txt_minentry_buy;
			gtxt_maxentry_buy = txt_maxentry_buy;
			gtxt_sl = txt_sl;
			gtxt_tp = txt_tp;
			gtxt_size = txt_size;
			gbtn_sell = btn_sell;
			gbtn_buy = btn_buy;
			gbtn_stop = btn_stop;
			gbtn_absolute = btn_absolute_price;
			gbtn_spikesize = btn_spikesize;
			gbtn_closehalf = btn_close_half;
		}
		/// <summary>
		/// Public so code that sets the flags directly can repaint. It builds new brushes on every
		/// call, and the catch discards any exception.
		/// </summary>
		public void UpdateUI()
		{
			try
			{
				if (gb_enable_sell)
				{
					btn_sell.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xa5, 0x00, 0x00)); // dark red
					btn_sell.ToolTip = "Click SELL to deactivate SELL order";
				}
				else
				{
					btn_sell.Background = new SolidColorBrush(Colors.Gray);
					btn_sell.ToolTip = "Click SELL to activate SELL order";
				}
				if (gb_enable_buy)
				{
					btn_buy.Background = new SolidColorBrush(Color.FromArgb(0xcc, 0x00, 0xa5, 0x00)); // darkgreen
					btn_buy.ToolTip = "Click BUY to deactivate BUY order";
				}
				else
				{
					btn_buy.Background = new SolidColorBrush(Colors.Gray);
					btn_buy.ToolTip = "Click BUY to activate BUY order";
				}
				if (gb_enable_all)
				{
					btn_stop.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_stop.ToolTip = "Click STOP to deactivate all orders";
					btn_stop.Content = "STOP";
				}
				else
				{
					btn_stop.Background = new SolidColorBrush(Colors.Gray);
					btn_stop.ToolTip = "Click GO to activate all orders";
					btn_stop.Content = "GO";
				}
				// Exactly one of Price and Spike Size is orange at a time. Captions and tooltips
				// are the same in both branches, so only color shows the mode.
				if (gb_absolute)
				{
					btn_absolute_price.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_absolute_price.ToolTip = "Use absolute prices";
					btn_absolute_price.Content = "Price";
					btn_spikesize.Background = new SolidColorBrush(Colors.Gray);
					btn_spikesize.ToolTip = "Use percent of spike sizes";
					btn_spikesize.Content = "Spike Size";
				}
				else
				{
					btn_absolute_price.Background = new SolidColorBrush(Colors.Gray);
					btn_absolute_price.ToolTip = "Use absolute prices";
					btn_absolute_price.Content = "Price";
					btn_spikesize.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_spikesize.ToolTip = "Use percent of spike sizes";
					btn_spikesize.Content = "Spike Size";
				}
			}
			catch (Exception)
			{
			}
		}
		private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(EvtMouseDown));
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Paints the initial state once the control loads: all flags false gives gray buttons and
		/// GO on the stop button.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				UpdateUI();
			}
			catch (Exception)
			{
			}
		}

		private void btn_sell_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Example with gn_delete_passed at 0 and sell false, buy true, all true. SELL
				// makes sell true and all stays true. A later BUY makes buy false, but all stays
				// true. Only when both are false does all become false.
				gb_enable_sell = !gb_enable_sell;
				if (gn_delete_passed != 1)
				{
					if (!gb_enable_sell && !gb_enable_buy) { gb_enable_all = false; }
					else { gb_enable_all = true; }
				}
				// Repaint comes before the event, so listeners see the toggled state.
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnSell));
			}
			catch (Exception)
			{
			}
		}
		private void btn_buy_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				gb_enable_buy = !gb_enable_buy;
				if (gn_delete_passed != 1)
				{
					if (!gb_enable_sell && !gb_enable_buy) { gb_enable_all = false; }
					else { gb_enable_all = true; }
				}
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnBuy));
			}
			catch (Exception)
			{
			}
		}
		private void btn_stop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Normally turning GO on sets both SELL and BUY on, and turning it off clears
				// both.
				gb_enable_all = !gb_enable_all;
				// In the suspended state only gb_enable_all flips. Turning it on moves
				// gn_delete_passed to 2, so later clicks take the normal path.
				if (gn_delete_passed == 1)
				{
					if (gb_enable_all) { gn_delete_passed = 2; }
				}
				else
				{
					if (gb_enable_all)
					{
						gb_enable_buy = true;
						gb_enable_sell = true;
					}
					else
					{
						gb_enable_sell = false;
						gb_enable_buy = false;
					}
				}
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnStop));
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Both the Price and the Spike Size buttons use this handler, so a click on either one
		/// swaps the mode; each raises its own event.
		/// </summary>
		private void btn_absolute_price_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Flips whichever button was pressed, so clicking the already highlighted one also
				// switches mode.
				gb_absolute = !gb_absolute;
				UpdateUI();

				// Any sender other than btn_spikesize, including btn_absolute_price, raises
				// EvtBtnAbsolute.
				RaiseEvent(new RoutedEventArgs(sender == btn_spikesize ? EvtBtnSpikeSize : EvtBtnAbsolute));
			}
			catch (Exception)
			{
			}
		}
		private void btn_close_half_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Changes no flag and does not repaint; only the event is raised.
				RaiseEvent(new RoutedEventArgs(EvtBtnCloseHalf));
			}
			catch (Exception)
			{
			}
		}
	}
}
