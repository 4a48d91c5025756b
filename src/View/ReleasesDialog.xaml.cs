using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using NLog;

namespace quateRo.View
{
    public partial class StatusDialog : Window
    {
        private bool _hasCheckedStatusList;

        public bool IsNewStatusItemAvailable { get; set; }
        public string StatusListUrl { get; set; }
        public string ProductName { get; set; }
        public Assembly CurrentAssembly { get; set; }
        public DateTime LastReadDate { get; set; }

        /// <summary>
        /// Bound to the Show at startup check box. Defaults to true.
        /// </summary>
        public static readonly DependencyProperty CheckStatusListProperty =
            DependencyProperty.Register("CheckStatusList", typeof(bool), typeof(AutoUpdateDialog),
                new UIPropertyMetadata(true));

        public bool CheckStatusList
        {
            get { return (bool)GetValue(CheckStatusListProperty); }
            set { SetValue(CheckStatusListProperty, value); }
        }

        public StatusDialog()
        {
            _hasCheckedStatusList = false;

            InitializeComponent();

            IsNewStatusItemAvailable = false;

            Loaded += StatusListDialogLoaded;
        }

        /// <summary>
        /// Skips the feed read if ShowIfUpdated already did it. LastReadDate moves to now only once
        /// the dialog is actually shown, so the next read marks only later items as new.
        /// </summary>
        private void StatusListDialogLoaded(object sender, RoutedEventArgs e)
        {
            if (!_hasCheckedStatusList)
                UpdateStatusList();

            LastReadDate = DateTime.Now;
        }

        /// <summary>
        ///   Reads the status list and shows its items in the dialog.
        /// </summary>
        public void UpdateStatusList()
        {
            // Any failure is traced. The flag is set in finally, so Loaded will not retry after a
            // failed read.
            try
            {
                if (CurrentAssembly == null)
                    CurrentAssembly = Assembly.GetEntryAssembly();

                var currentExe = FileVersionInfo.GetVersionInfo(CurrentAssembly.Location);

                if (ProductName == null)
                    ProductName = currentExe.ProductName;

                Title = string.Format("{0} status list", ProductName);

                BindStatusList();

                // The tooltip shows the previous visit's time, because Loaded updates LastReadDate
                // only after this runs.
                StatusListGroup.ToolTip = string.Format("Last read {0}", LastReadDate.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            finally
            {
                _hasCheckedStatusList = true;
            }
        }

        /// <summary>
        /// Gets the XmlNodeList for the RSS feed items
        /// and binds it to the Items ListBox
        /// </summary>
        private void BindStatusList()
        {
            // Without a URL nothing is loaded and no item counts as new.
            if (StatusListUrl == null)
                return;

            IsNewStatusItemAvailable = false;

            try
            {
                var reader = new XmlTextReader(StatusListUrl);
                // A null XmlResolver on the reader and the document stops external entities and
                // DTDs from being fetched.
                reader.XmlResolver = null;

                var xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.Load(reader);

                // Get all RSS feed items
                var items = xml.SelectNodes("/rss/channel/item");

                // Create a new list, and store the items
                // that are in their own nodes in that list. 
                var itemList = new List<XmlNode>();

                if (items != null)
                {
                    foreach (XmlNode item in items)
                    {
                        // Get the publish date node
                        var dateNode = item.SelectSingleNode("pubDate");

                        // Convert the text into a datetime value
                        if (dateNode != null)
                        {
                            // Items without pubDate are dropped. A pubDate that won't parse throws
                            // past the WebException catch, up to UpdateStatusList.
                            var pubDate = DateTime.Parse(dateNode.InnerText);

                            // Add a new attribute that allows us 
                            // to track which items are new
                            var isNewAttr = xml.CreateAttribute("isNew");
                            var color = xml.CreateAttribute("textColor");

                            // Only items strictly later than the last read count as new. An item
                            // published exactly at LastReadDate is shown grey.
                            if (pubDate > LastReadDate)
                            {
                                // These strings are bound straight to Visibility and Foreground in
                                // the item template.
                                isNewAttr.Value = "Visible";
                                color.Value = "";
                                IsNewStatusItemAvailable = true;
                            }
                            else
                            {
                                isNewAttr.Value = "Collapsed";
                                color.Value = "Gray";
                            }

                            item.Attributes.Append(isNewAttr);
                            item.Attributes.Append(color);

                            // Add the item to our collection
                            itemList.Add(item);
                        }
                    }

                    // Sort the collection by the publish date
                    var sortedItems =
                        itemList.OrderByDescending(node => DateTime.Parse(node.SelectSingleNode("pubDate").InnerText))
                            .ToList();

                    // Bind the list of RSS feed items to the ListBox control
                    StatusList.ItemsSource = sortedItems;
                }
            }
            catch (WebException wex)
            {
                Trace.WriteLine(wex.Message);
            }
        }

        /// <summary>
        /// When an RSS item is double clicked, launch the item url 
        /// in the default browser
        /// </summary>     
        private void Items_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var items = (ListBox)sender;

            var item = items.SelectedItem as XmlElement;

            if (item == null)
                return;

            var linkNode = item["link"];
            var link = linkNode != null ? linkNode.InnerText : null;
            Uri uri;
            // Only absolute http or https links are launched.
            if (link != null
                && Uri.TryCreate(link.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(uri.AbsoluteUri);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Displays the Status Dialog
        /// </summary>
        /// <param name="settings">
        /// The application settings holding the status list options
        /// </param>
        /// <param name="url">
        /// The address of the status list feed
        /// </param>
        public static void Show(ApplicationSettingsBase settings, string url)
        {
            var dialog = new StatusDialog();

            if (settings != null)
            {
                dialog.CheckStatusList = (bool)settings["CheckStatusList"];
                dialog.LastReadDate = (DateTime)settings["LastStatusCheck"];
            }

            dialog.StatusListUrl = url;
            dialog.ShowDialog();

            if (settings != null)
            {
                settings["LastStatusCheck"] = dialog.LastReadDate;
                settings["CheckStatusList"] = dialog.CheckStatusList;
            }
        }

        /// <summary>
        /// Reads the feed first and shows the dialog only when an item is newer than
        /// LastStatusCheck. If it isn't shown, LastReadDate is written back unchanged.
        /// </summary>
        public static void ShowIfUpdated(ApplicationSettingsBase settings, string url)
        {
            var dialog = new StatusDialog();

            if (settings != null)
            {
                dialog.LastReadDate = (DateTime)settings["LastStatusCheck"];
                dialog.CheckStatusList = (bool)settings["CheckStatusList"];
            }

            dialog.StatusListUrl = url;
            dialog.UpdateStatusList();

            if (dialog.IsNewStatusItemAvailable)
                dialog.ShowDialog();

            if (settings != null)
            {
                settings["LastStatusCheck"] = dialog.LastReadDate;
                settings["CheckStatusList"] = dialog.CheckStatusList;
            }

            dialog.Close();
        }
    }
}
