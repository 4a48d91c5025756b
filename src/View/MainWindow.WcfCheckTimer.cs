/*
 * Creates, as one part of the MainWindow partial class, a single timer that ticks every two
 * seconds. Constructing it does not start it: Enabled stays false until Start is called or Enabled
 * is set, and an Elapsed handler must be attached before a tick does anything.
 */
using CommunityToolkit.Mvvm.Messaging;
using Infragistics.Controls.Editors;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using NLog;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using quateRo.ViewModel;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AzureMetricDefinitionModel = priteZaCommon.Model.AzureMetricDefinitionModel;
using quateRo.ViewModel.Sql;

using Window = System.Windows.Window;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using FontAwesome.WPF;
using System.Windows.Media.Media3D;
using Cursors = System.Windows.Input.Cursors;
using quateRo.ViewModel.MySql;
using System.Windows.Markup;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using DateTime = System.DateTime;

/**
 * This is the main view of the quateRo application.
 * 
*/


namespace quateRo.View
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
	{
		/// <summary>
		/// The type is fully qualified because System.Threading is also imported and has its own
		/// Timer. The field is static, so every MainWindow instance shares this one timer, and a
		/// handler added per window runs once per window on each tick. Elapsed is raised on a
		/// thread-pool thread unless SynchronizingObject is set, so handlers that touch WPF
		/// controls must go through the Dispatcher. AutoReset defaults to true, so once started it
		/// fires every 2000 ms.
		/// </summary>
		private static readonly System.Timers.Timer _wcfConnectionCheckTimer = new System.Timers.Timer(2000);
	}
}
