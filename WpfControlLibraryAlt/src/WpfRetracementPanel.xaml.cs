/*
 * Runs a panel with two entry rows, each with entry, size, sl and tp boxes and its own GO button,
 * plus SELL, BUY and a shared GO/STOP button. Click handlers toggle flags, repaint through
 * UpdateUI, then raise one bubbling routed event per button. A row click sets gb_go_all to whether
 * any row is on, and the GO/STOP click sets both rows to match gb_go_all. SELL and BUY are
 * independent of the rows. gn_delete_passed can suspend the row link, and the constructor exposes
 * the XAML-named controls through public fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfControlLibraryAlt
{
	/// <summary>
	/// Interaction logic for WpfRetracementPanel.xaml
	/// </summary>
	public partial class WpfRetracementPanel : UserControl
	{
		/// <summary>
		/// Registered with this class as owner. UserControl_MouseDown raises it on any press on the
		/// panel.
		/// </summary>
		public static RoutedEvent EvtMouseDown = EventManager.RegisterRoutedEvent("MouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerMouseDown
		{
			add { AddHandler(EvtMouseDown, value); }
			remove { RemoveHandler(EvtMouseDown, value); }
		}
		/// <summary>
		/// Raised after the matching row flag has been toggled and the buttons repainted.
		/// </summary>
		public static RoutedEvent EvtBtnGo1 = EventManager.RegisterRoutedEvent("Click_Go_1", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerBtnGo1
		{
			add { AddHandler(EvtBtnGo1, value); }
			remove { RemoveHandler(EvtBtnGo1, value); }
		}
		public static RoutedEvent EvtBtnGo2 = EventManager.RegisterRoutedEvent("Click_Go_2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerBtnGo2
		{
			add { AddHandler(EvtBtnGo2, value); }
			remove { RemoveHandler(EvtBtnGo2, value); }
		}
		public static RoutedEvent EvtBtnSell = EventManager.RegisterRoutedEvent("Click_Sell", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerBtnSell
		{
			add { AddHandler(EvtBtnSell, value); }
			remove { RemoveHandler(EvtBtnSell, value); }
		}
		public static RoutedEvent EvtBtnBuy = EventManager.RegisterRoutedEvent("Click_Buy", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerBtnBuy
		{
			add { AddHandler(EvtBtnBuy, value); }
			remove { RemoveHandler(EvtBtnBuy, value); }
		}
		public static RoutedEvent EvtBtnStop = EventManager.RegisterRoutedEvent("Click_Stop", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WpfRetracementPanel));
		public event RoutedEventHandler HandlerBtnStop
		{
			add { AddHandler(EvtBtnStop, value); }
			remove { RemoveHandler(EvtBtnStop, value); }
		}
		/// <summary>
		/// Public aliases of the XAML-named controls, assigned in the constructor after
		/// InitializeComponent.
		/// </summary>
		public Button gbtn_go_1;
		public TextBox gtxt_entry_1;
		public TextBox gtxt_size_1;
		public TextBox gtxt_sl_1;
		public TextBox gtxt_tp_1;
		public Button gbtn_go_2;
		public TextBox gtxt_entry_2;
		public TextBox gtxt_size_2;
		public TextBox gtxt_sl_2;
		public TextBox gtxt_tp_2;
		public Button gbtn_sell;
		public Button gbtn_buy;
		public Button gbtn_stop;
		/// <summary>
		/// Read by UpdateUI to color the buttons. gb_go_all also sets the stop button caption.
		/// </summary>
		public bool gb_go_1 = false;
		public bool gb_go_2 = false;
		public bool gb_go_all = false;
		public bool gb_enable_sell = false;
		public bool gb_enable_buy = false;
		/// <summary>
		/// While it is 1, row clicks leave gb_go_all alone, and the GO/STOP click changes only
		/// gb_go_all. This class never assigns 1.
		/// </summary>
		public int gn_delete_passed = 0;
		public WpfRetracementPanel()
		{
			InitializeComponent();

			gbtn_go_1 = btn_go_1;
			gtxt_entry_1 = txt_entry_1;
			gtxt_size_1 = txt_size_1;
			gtxt_sl_1 = txt_sl_1;
			gtxt_tp_1 = txt_tp_1;
			gbtn_go_2 = btn_go_2;
			gtxt_entry_2 = txt_entry_2;
			gtxt_size_2 = txt_size_2;
			gtxt_sl_2 = txt_sl_2;
			gtxt_tp_2 = txt_tp_2;
			gbtn_sell = btn_sell;
			gbtn_buy = btn_buy;
			gbtn_stop = btn_stop;
		}
		public void UpdateUI()
		{
			try
			{
				// Row buttons keep their caption in both states; only color and tooltip change.
				if (gb_go_1)
				{
					btn_go_1.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_go_1.ToolTip = "Click STOP to deactivate Entry 1";
				}
				else
				{
					btn_go_1.Background = new SolidColorBrush(Colors.Gray);
					btn_go_1.ToolTip = "Click GO to activate Entry 1";
				}
				if (gb_go_2)
				{
					btn_go_2.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_go_2.ToolTip = "Click STOP to deactivate Entry 2";
				}
				else
				{
					btn_go_2.Background = new SolidColorBrush(Colors.Gray);
					btn_go_2.ToolTip = "Click GO to activate Entry 2";
				}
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
				if (gb_go_all)
				{
					btn_stop.Background = new SolidColorBrush(Color.FromArgb(0xff, 0xdb, 0x99, 0x36)); // orange
					btn_stop.ToolTip = "Click STOP to deactivate all entries";
					btn_stop.Content = "STOP";
				}
				else
				{
					btn_stop.Background = new SolidColorBrush(Colors.Gray);
					btn_stop.ToolTip = "Click GO to activate all entries";
					btn_stop.Content = "GO";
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
		/// Paints the initial all-false state once the control loads: gray buttons and GO on the
		/// shared button.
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
		private void btn_go_1_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Example with gn_delete_passed at 0 and both rows off. Row 1 on gives all true.
				// Row 1 off again gives all false, because neither row is on.
				gb_go_1 = !gb_go_1;
				if (gn_delete_passed != 1)
				{
					if (!gb_go_1 && !gb_go_2) { gb_go_all = false; }
					else { gb_go_all = true; }
				}
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnGo1));
			}
			catch (Exception)
			{
			}
		}
		private void btn_go_2_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				gb_go_2 = !gb_go_2;
				if (gn_delete_passed != 1)
				{
					if (!gb_go_1 && !gb_go_2) { gb_go_all = false; }
					else { gb_go_all = true; }
				}
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnGo2));
			}
			catch (Exception)
			{
			}
		}

		private void btn_sell_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only the SELL flag changes; the rows and gb_go_all are untouched.
				gb_enable_sell = !gb_enable_sell;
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
				// Normally both rows follow gb_go_all. In the suspended state only gb_go_all
				// flips, and turning it on moves gn_delete_passed to 2.
				gb_go_all = !gb_go_all;
				if (gn_delete_passed == 1)
				{
					if (gb_go_all) { gn_delete_passed = 2; }
				}
				else
				{
					if (gb_go_all)
					{
						gb_go_1 = true;
						gb_go_2 = true;
					}
					else
					{
						gb_go_1 = false;
						gb_go_2 = false;
					}
				}
				UpdateUI();

				RaiseEvent(new RoutedEventArgs(EvtBtnStop));
			}
			catch (Exception)
			{
			}
		}
	}
}
