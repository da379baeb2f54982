/*
 * Opens one agreement as a window. The type string from the caller picks both the localized title
 * and a markdown file under Resources/Agreements in the application folder, which
 * MarkdownToFlowDocument turns into the viewer's document. Only "UserAgreement" and
 * "PrivacyPolicy" are matched by name; any other string falls through to the refund policy in both
 * places.
 */
using System;
using System.IO;
using System.Windows;
using ModularEngineer.Helpers;

namespace ModularEngineer.Views.Popups
{
    public partial class AgreementWindow : Window
    {
        public AgreementWindow(string agreementType)
        {
            InitializeComponent();
            Title = GetWindowTitle(agreementType);
            LoadAgreementContent(agreementType);
        }

        private static string GetWindowTitle(string agreementType)
        {
            string resourceKey = agreementType switch
            {
                "UserAgreement" => "Language.Eula",
                "PrivacyPolicy" => "Language.PrivacyPolicy",
                _ => "Language.RefundPolicy"
            };

            // A missing resource gives "EULA" as the title whatever the type is. Brackets 《 》 and
            // spaces are trimmed from the ends, so 《EULA》 becomes EULA.
            string title = Application.Current.TryFindResource(resourceKey)?.ToString() ?? "EULA";
            return title.Trim('《', '》', ' ');
        }

        private void LoadAgreementContent(string agreementType)
        {
            var fileName = agreementType == "UserAgreement"
                ? "eula.md"
                : agreementType == "PrivacyPolicy"
                    ? "privacy_policy.md"
                    : "refund_policy.md";

            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Agreements", fileName);
            DocumentViewer.Document = MarkdownToFlowDocument.ConvertFromMarkdownFile(filePath);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
