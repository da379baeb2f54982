/*
 * Fills an About popup and routes its clicks. The constructor writes the version from
 * GlobalSettings, fixed contact and site text, and two legal link labels taken from localized
 * resources. The link handlers open an AgreementWindow owned by this window, passing a type string
 * that AgreementWindow maps to a title and a markdown file. The site handler hands the shown site
 * text to the shell.
 */
using ModularEngineer.Common;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// Logic behind About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            VersionText.Text = GlobalSettings.VersionNumber;
            InvoiceAddressText.Text = "info@vendor-site.example";
            WebsiteText.Text = "www.vendor-site.example";
            TermsLink.Text = GetLegalLinkText("Language.Eula");
            PrivacyLink.Text = GetLegalLinkText("Language.PrivacyPolicy");
        }

        private static string GetLegalLinkText(string resourceKey)
        {
            // When no resource exists, the key itself is used; 《 》 brackets and spaces are then
            // stripped from both ends, so a resource value of 《EULA》 shows as EULA.
            string text = Application.Current.TryFindResource(resourceKey)?.ToString() ?? resourceKey;
            return text.Trim('《', '》', ' ');
        }

        private void OpenAgreement(string agreementType)
        {
            // Owner keeps the agreement window tied to this one and hides it from the taskbar.
            // Show is modeless, so several agreement windows can be open at once.
            var agreementWindow = new AgreementWindow(agreementType)
            {
                Owner = this,
                ShowInTaskbar = false
            };

            agreementWindow.Show();
        }

        private void TermsLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenAgreement("UserAgreement");
        }

        private void PrivacyLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenAgreement("PrivacyPolicy");
        }

        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void WebsiteText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The label holds only the host, so the scheme is prefixed here; UseShellExecute lets
            // the system open its default handler for the URL.
            var browser = new ProcessStartInfo("http://" + WebsiteText.Text);
            browser.UseShellExecute = true;
            Process.Start(browser);
        }
    }
}
