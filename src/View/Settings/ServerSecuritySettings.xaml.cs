/*
 * Edits the admin and reader passwords held in the connected service's options, and does nothing
 * when there is no service connection. LoadOptions runs whenever the control becomes visible: it
 * fetches the server options and puts both stored values into the password boxes. Save, run from
 * the save button, compares each box with its stored value. For each box that differs, it stores
 * the box's text encoded by Helper.StringEncode, or an empty string when the box is empty. Nothing
 * is sent to the service when neither box changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using priteZaCommon;
using System.Diagnostics;
using quateRo.Properties;
using priteZaCommon.DTO;
using static System.Int32;
using System.DirectoryServices.ActiveDirectory;
using priteZaCommon.Models;
using Xceed.Wpf.Toolkit;
using priteZaCommon.Sql;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security;
using System.Security.Cryptography;
using UserControl = System.Windows.Controls.UserControl;

namespace quateRo.View.Settings
{
    public partial class ServerSecuritySettings
    {
        static private bool _loadingControls = true;
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private String originalAdminPwHash = "";

        public ServerSecuritySettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Per instance, unlike the static _loadingControls; it stops overlapping loads only within
        /// this one control.
        /// </summary>
        private bool _isLoadingOptions;
        public async Task LoadOptions()
        {
            if (_isLoadingOptions)
            {
                return;
            }
            _isLoadingOptions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await App.Mw.GetServerOptions();

                    if (App.ServiceOptionsData != null)
                    {
                        AdminPwText.Password = App.ServiceOptionsData.AdminPw;
                        ReaderPwText.Password = App.ServiceOptionsData.ReaderPw;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }


                // Cleared even when not connected, but Save still returns early in that case.
                _loadingControls = false;
            }
            catch (Exception err)
            {
                logger.Error(err);
            }
            _isLoadingOptions = false;
        }

        private void Save()
        {
            if (_loadingControls)
            {
                return;
            }
            if (!App.IsConnectedToPriteZaService)
            {
                return;
            }
            App.AddFeatureUse("SvrSecSetngsSve");

            try
            {
                var options = App.ServiceOptionsData;
                string hashedReaderPw = "";
                string hashedAdminPw = "";
                // Records whether either password differs, so an unchanged form sends nothing to
                // the service.
                bool needToSave = false;

                // The box is compared with the stored value itself; LoadOptions put that value
                // into the box, so an untouched box matches and is left alone.
                if (AdminPwText.Password != App.ServiceOptionsData.AdminPw)
                {
                    needToSave = true;
                    if (!String.IsNullOrEmpty(AdminPwText.Password))
                    {
                        hashedAdminPw = Helper.StringEncode(AdminPwText.Password);
                        Debug.WriteLine("adminPw changed");
                    }

                    // An empty box leaves hashedAdminPw as the empty string, so clearing the box
                    // stores an empty admin password.
                    options.AdminPw = hashedAdminPw;
                }

                if (ReaderPwText.Password != App.ServiceOptionsData.ReaderPw)
                {
                    needToSave = true;
                    if (!String.IsNullOrEmpty(ReaderPwText.Password))
                    {
                        hashedReaderPw = Helper.StringEncode(ReaderPwText.Password);
                    }
                    // Same rule as for the admin password: an empty box stores an empty string,
                    // otherwise the encoded text.
                    options.ReaderPw = hashedReaderPw;
                }

                if (!needToSave)
                {
                    return;
                }


                // options is the App.ServiceOptionsData object, so the object sent here already
                // carries the changes made above.
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
                // Shown only once the service has taken the save.
                App.Mw.SettingsContainer1.ShowSaveUi();
            }
            catch (Exception err)
            {
                // Any failure, including one from SaveServiceOptions, is logged, and ShowSaveUi is
                // skipped.
                logger.Error(err);
            }

        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void WebProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible triggers a reload, so hiding the control does not refill
            // the boxes.
            if (Visibility == Visibility.Visible)
            {
                LoadOptions();
            }
        }
    }
}
