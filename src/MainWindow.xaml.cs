/*
 * Collects file paths by drag-and-drop or a file dialog, lets the user pick a certificate from the
 * current user's personal store, and writes a CMS signature of each file next to it. The paths
 * live in an observable collection exposed through the window's data context, and the chosen
 * certificate is held in a field. Every change to either one goes through UpdateSignButton, so
 * signing is enabled only when both are present. Signing reads each file, wraps its bytes in a
 * signed CMS message with the content embedded, writes that as a .p7s file, and clears the list
 * once all files succeed.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;

namespace JalneRo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until a certificate is chosen, and a cancelled selection leaves the previous
        /// one in place.
        /// </summary>
        X509Certificate2? cert;
        public ObservableCollection<string> SelectedFiles { get; set; }

        public MainWindow()
        {
            // Created before InitializeComponent so that bindings resolved while the XAML loads
            // see a collection rather than null.
            this.SelectedFiles = new ObservableCollection<string> ();

            InitializeComponent();
            DataContext = this;
        }

        // This event is used to handle drag and drop multiple files
        private void FilePanel_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddSelectedFiles(files);
            }
        }

        void AddSelectedFiles(string[] files)
        {
            foreach (var file in files)
            {
                // Duplicates are skipped by exact string comparison, so dropping "C:\a.txt" twice
                // lists it once, but a path that differs only in letter case is added again.
                if (!SelectedFiles.Contains(file))
                {
                    SelectedFiles.Add(file);
                }
            }

            UpdateSignButton();
            if (SelectedFiles.Count > 0)
                FileList.Visibility = Visibility.Visible;
            else
                FileList.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Decodes a CMS message and returns the content embedded in it, which is the inverse of
        /// Sign's attached output.
        /// </summary>
        private static byte[] ReadSignedFile(byte[] data)
        {
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(data);
            return signedCms.ContentInfo.Content;
        }

        public static byte[] Sign(byte[] data, X509Certificate2 certificate)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            var contentInfo = new ContentInfo(data);
            // Passing false keeps the message attached, so the .p7s output carries the original
            // bytes as well as the signature.
            var signedCms = new SignedCms(contentInfo, false);
            CmsSigner cmsSigner;

            // When the certificate's RSA key is a CNG or CSP object it is passed explicitly;
            // otherwise CmsSigner is left to find the certificate's private key itself.
            if (certificate.GetRSAPrivateKey() is RSACng rsaCng)
            {
                cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber,
                            certificate, rsaCng);
            }
            else if (certificate.GetRSAPrivateKey() is RSACryptoServiceProvider rsaCryptoServiceProvider)
            {
                cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber,
                            certificate, rsaCryptoServiceProvider);
            }
            else
                cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);

            signedCms.ComputeSignature(cmsSigner);
            // Encoding yields the DER bytes of the whole signed message.
            return signedCms.Encode();
        }

        private void ButtonCert(object sender, RoutedEventArgs e)
        {
            // The using declaration closes the store when the method returns, while the selected
            // certificate object is kept in the field beyond that.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var cs = X509Certificate2UI.SelectFromCollection(store.Certificates, "Selectare certificat", "Selectează certificatul cu care vrei să semnezi", X509SelectionFlag.SingleSelection);
            if (cs.Count > 0)
            {
                cert = cs[0];
                CertificateText.Text = cert.Subject + "\n" + cert.Issuer;
            }
            UpdateSignButton();
        }

        private void ButtonSign(object sender, RoutedEventArgs e)
        {
            foreach (var path in SelectedFiles)
            {
                // Files are signed one after another; an unreadable file or signing failure is shown
                // and stops the loop, leaving earlier .p7s copies written and the list uncleared.
                try
                {
                    var signedData = Sign(File.ReadAllBytes(path), cert);
                    // The signature is written beside the source with .p7s appended, so
                    // "report.pdf" becomes "report.pdf.p7s", replacing any existing file of that
                    // name.
                    File.WriteAllBytes(path + ".p7s", signedData);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Nu am putut semna {path}: {ex.Message}");
                    return;
                }
            }
            MessageBox.Show($"Am semnat {SelectedFiles.Count} fișiere");
            // Reset clears the file list but keeps the certificate, so another batch can be signed
            // without choosing it again.
            ButtonReset(sender, e);
        }

        private void FilePick(object sender, RoutedEventArgs e)
        {
            var diag = new OpenFileDialog();
            diag.Title = "Alege fișierele pentru semnat...";
            diag.Multiselect = true;

            // ShowDialog returns a nullable bool, and only an explicit true adds the files.
            if (diag.ShowDialog() == true)
                AddSelectedFiles(diag.FileNames);
        }

        private void ButtonReset(object sender, RoutedEventArgs e)
        {
            SelectedFiles.Clear();
            FileList.Visibility = Visibility.Hidden;
            UpdateSignButton();
        }

        void UpdateSignButton()
        {
            if (SelectedFiles.Count > 0 && cert != null)
                SignButton.IsEnabled = true;
            else
                SignButton.IsEnabled = false;
        }

        void LinkClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute makes the shell open the address with its associated handler instead
            // of starting it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.vendor.example")
            {
                UseShellExecute = true
            });
        }
    }
}
