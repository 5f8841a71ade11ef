/*
 * Signs a user in to the mobile service with Facebook, lists Anzeige records from the service
 * table in a grid, and lets the user search, view, create, edit and delete them. The field
 * `anzeigen` is the grid's item source. Loads and searches replace it, while insert, update and
 * delete change it in place after the service call succeeds. One popup form serves both create and
 * edit: AnzeigeNeuID holds "-1" for a new record or the Id of the record being edited, and
 * AnzeigeFertigstellen_Click branches on that value. An image taken by camera or file picker waits
 * in `media` until a save uploads it to blob storage, using the SAS string the service returns.
 * Clicking a record, searching own records and saving all read `user`, so they rely on login
 * having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.WindowsAzure.MobileServices;
using Windows.Storage.Streams;
using Microsoft.WindowsAzure.Storage.Table;
using ZUMOAPPNAME.DataModel;
using Windows.Security.Credentials;
using Windows.Media.Capture;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using Windows.Graphics.Imaging;
using Windows.Media.Transcoding;
using Windows.Media.Core;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.MediaProperties;

// The Blank Page item template is documented at http://go.microsoft.com/fwlink/?LinkId=234238

namespace mykleinanzeigeapp
{
    /// <summary>
    /// An empty page that can be used on its own or navigated to within a Frame.
    /// </summary>
    public sealed partial class MainPage : Page
    {
        // Define a member variable for storing the signed-in user.
        private MobileServiceUser user;

        // Define a member variable for the mobile service client that is associated with this view.
        IMobileServiceTable<Anzeige> anzeigeTable = App.MobileService.GetTable<Anzeige>();
        /// <summary>
        /// Bound to AnzeigenGrid. RefreshAnzeiges and Suche_Click replace it with a new collection,
        /// and insert, update and delete edit it in place, so those edits reach the grid only while
        /// the grid still shows this same instance.
        /// </summary>
        private MobileServiceCollection<Anzeige, Anzeige> anzeigen;

        /// <summary>
        /// The file chosen for the form; null means no new image. InsertAnzeige and
        /// AnzeigeAktualisieren set blob names only when it is set, and AddAnzeige_Click and
        /// AnzeigeBearbeiten clear it.
        /// </summary>
        private StorageFile media = null;



        public MainPage()
        {
            this.InitializeComponent();
        }

        // Define a method that performs the authentication process
        // using a Facebook sign-in. 
        private async System.Threading.Tasks.Task AuthenticateAsync()
        {
            // This sample uses the Facebook provider.
            string provider = "Facebook";

            // Use the PasswordVault to securely store and access credentials.
            PasswordVault vault = new PasswordVault();
            // The loop runs until a credential is held, either a cached one that passes the token
            // check or a fresh one from LoginAsync.
            PasswordCredential credential = null;

            while (credential == null)
            {
                string message = null;
                credential = vault.RetrieveAll().FirstOrDefault(c => c.Resource == provider);
                if (credential != null)
                {
                    // Create a user from the stored credentials.
                    user = new MobileServiceUser(credential.UserName);
                    // RetrieveAll returns credentials without their passwords, so the token must
                    // be loaded explicitly before it is used.
                    credential.RetrievePassword();
                    user.MobileServiceAuthenticationToken = credential.Password;

                    // Set the user from the stored credentials.
                    App.MobileService.CurrentUser = user;

                    // Try to return an item now to determine if the cached credential has expired.
                    try
                    {
                        // A one-row query serves as a token check. A 401 response is handled
                        // below. Any other error of this type is swallowed, and the cached token
                        // is kept.
                        await App.MobileService.GetTable<Anzeige>().Take(1).ToListAsync();
                    }
                    catch (MobileServiceInvalidOperationException ex)
                    {
                        if (ex.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            // Remove the credential with the expired token.
                            vault.Remove(credential);
                            credential = null;
                            // continue skips the dialog, so an expired token leads straight to a
                            // fresh login on the next pass, once the vault holds no other entry
                            // for this provider.
                            continue;
                        }
                    }
                }
                else
                {
                    // This sample uses the Facebook provider.
                    try
                    {
                        // Use the provider to upgrade the token.
                        user = await App.MobileService.LoginAsync(provider);
                        // Storing the token under the provider name lets a later call reuse it
                        // without showing the login prompt.
                        credential = new PasswordCredential(provider,
                            user.UserId, user.MobileServiceAuthenticationToken);

                        // Add the credential to the vault.
                        vault.Add(credential);
                    }
                    catch (MobileServiceInvalidOperationException)
                    {
                        // credential stays null here, so after the dialog the loop prompts again.
                        // The loop ends only after a successful login or an exception of another
                        // type.
                        message = "You must log in. Login Required";
                    }
                }

                // Display the result of the authentication process.
                if (message == null)
                {
                    // Reached for both cached and fresh logins, and `user` is set on both paths.
                    // On a failed login the message is already set, so `user` is not read.
                    message = String.Format("You are now logged in - {0}", user.UserId);
                }
                var dialog = App.AnFensterBinden(new MessageDialog(message));
                dialog.Commands.Add(new UICommand("OK"));
                await dialog.ShowAsync();
            }
        }

        private async void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            // Log in to the mobile service.
            await this.AuthenticateAsync();

            // Hidden only after AuthenticateAsync returns, which happens only once a credential is
            // held.
            ButtonLogin.Visibility = Visibility.Collapsed;

            await RefreshAnzeiges();

            // Keeps the part of UserId after the first colon as the Facebook id; for example,
            // "abc:12345" gives "12345". With no colon, IndexOf returns -1, and the whole string
            // is kept.
            string userid = user.UserId.Substring(user.UserId.IndexOf(":") + 1);
            BitmapImage bitImg = new BitmapImage();
            // Loads the public profile picture from the Facebook Graph picture endpoint at 200 by
            // 200 pixels.
            bitImg.UriSource = new Uri("http://graph.facebook.com/" + userid + "/picture?width=200&height=200", UriKind.Absolute);
            ProfileImage.Source = bitImg;

            ProfileImage.Visibility = Visibility.Visible;
            AddAnzeige.Visibility = Visibility.Visible;
            Checkbox_EigeneAnzeigen.Visibility = Visibility.Visible;
        }

        private async void CloseWindowClick(object sender, RoutedEventArgs e)
        {
            // The form fields stay as they are; AddAnzeige_Click or AnzeigeBearbeiten refill them
            // when the popup opens again.
            StandardPopup.IsOpen = false;
        }

        private async Task InsertAnzeige(Anzeige anzeige)
        {

            // Blob names are set before the insert so the service receives them. The container
            // name is fixed, and the blob takes the file's own name.
            if (media != null) {
               anzeige.ContainerName = "anzeigeimages";
               anzeige.ResourceName = media.Name;
            }

            // InsertAsync updates this same object from the service response, which is where
            // SasQueryString, ImageUri and the Id come from.
            await anzeigeTable.InsertAsync(anzeige);

            if (!string.IsNullOrEmpty(anzeige.SasQueryString))
            {
                var credentials = new StorageCredentials(anzeige.SasQueryString);
                var imageUri = new Uri(anzeige.ImageUri);
                var container = new CloudBlobContainer(new Uri(string.Format("https://{0}/{1}", imageUri.Host, anzeige.ContainerName)), credentials);

                using (var fileStream = await media.OpenStreamForReadAsync())
                {
                    // The blob name matches the ResourceName sent to the service.
                    var blob = container.GetBlockBlobReference(anzeige.ResourceName);
                    await blob.UploadFromStreamAsync(fileStream);
                }
            }


            // Adding to the bound collection shows the new record in the grid without a reload.
            anzeigen.Add(anzeige);

        }

        private async System.Threading.Tasks.Task RefreshAnzeiges()
        {
            try
            {
                
                // Replaces the collection with the rows the service returns for the table.
                anzeigen = await anzeigeTable.ToCollectionAsync();
            }
            catch (MobileServiceInvalidOperationException e)
            {
                await App.AnFensterBinden(new MessageDialog(e.Message, "Error loading items")).ShowAsync();
                // The early return leaves the grid bound to its previous source.
                return;
            }
            AnzeigenGrid.ItemsSource = anzeigen;
        }




        private async void ValidateNewAnzeige(object sender, RoutedEventArgs e)
        {
            // The submit button is enabled only while the title box holds text.
            if (string.IsNullOrEmpty(AnzeigeNeuTitel.Text))
            {
                AnzeigeNeuButton.IsEnabled = false;
            }
            else
            {
                AnzeigeNeuButton.IsEnabled = true;
            }

        }

        private async void CloseDetailView(object sender, RoutedEventArgs e)
        {
            AnzeigenDetailView.Visibility = Visibility.Collapsed;
        }

        private async void Suche_Click(object sender, RoutedEventArgs e)
        {
            string suche = Suche.Text;

            // Four cases from the search text and the own-records checkbox. Text with the box
            // unchecked filters by title. Text with the box checked also filters by owner. No text
            // with the box checked filters by owner only. Otherwise all rows are loaded. For
            // example, "Rad" with the box checked returns the user's records whose titles contain
            // "Rad".
            if (suche != string.Empty && !(Boolean)Checkbox_EigeneAnzeigen.IsChecked)
            {
                anzeigen = await anzeigeTable.Where(Anzeige => Anzeige.Titel.Contains(suche)).ToCollectionAsync();
            }
            else if (suche != string.Empty && (Boolean)Checkbox_EigeneAnzeigen.IsChecked)
            {
                anzeigen = await anzeigeTable.Where(Anzeige => Anzeige.Titel.Contains(suche) && Anzeige.UserID == user.UserId).ToCollectionAsync();
            }
            else if((Boolean)Checkbox_EigeneAnzeigen.IsChecked)
            {
                anzeigen = await anzeigeTable.Where(Anzeige => Anzeige.UserID == user.UserId).ToCollectionAsync();
            }
            else
            {
                anzeigen = await anzeigeTable.ToCollectionAsync();
            }
           

            // Rebinds because every branch above assigns a new collection.
            AnzeigenGrid.ItemsSource = anzeigen;
        }

        private async void Anzeige_Clicked(object sender, ItemClickEventArgs e)
        {
            // Records owned by the current user open in the edit popup; all others open in the
            // read-only detail view.
            Anzeige anzeige = e.ClickedItem as Anzeige;

            if (anzeige.UserID == user.UserId)
            {
                await AnzeigeBearbeiten(anzeige);
            }
            else
            {
                await AnzeigeDetailAnsicht(anzeige);
            }
        }


        private async System.Threading.Tasks.Task AnzeigeBearbeiten(Anzeige item)
        {
            // The record's Id switches the form to update mode and lets AnzeigeAktualisieren and
            // AnzeigeLoeschen_Click find this record in `anzeigen`.
            AnzeigeNeuID.Text = item.Id;
            // With no new file chosen, an update keeps the existing blob fields and skips the
            // upload.
            media = null;
            // A null field leaves that box with the text from the previous use of the form.
            if (item.Titel != null)
                AnzeigeNeuTitel.Text = item.Titel;
            if (item.Bild != null)
                AnzeigeNeuBild.Text = item.Bild;
            if (item.Beschreibung != null)
                AnzeigeNeuBeschreibung.Text = item.Beschreibung;
            if (item.Preis != null)
                AnzeigeNeuPreis.Text = item.Preis;
            // Showing the delete button is what makes AnzeigeLoeschen_Click reachable for this
            // record.
            AnzeigeNeuButton.Content = "Anzeige aktualisieren";
            AnzeigeNeuButtonLoeschen.Visibility = Visibility.Visible;

            if (StandardPopup.IsOpen != true)
            {
                StandardPopup.IsOpen = true;
            }
        }

        private async System.Threading.Tasks.Task AnzeigeDetailAnsicht(Anzeige item)
        {
            if (item.Titel != null)
            {
                AnzeigenDetailViewTitel.Text = item.Titel;
            }
            else
            {
                AnzeigenDetailViewTitel.Text = "Kein Titel vorhanden...";
            }
            // The picture comes from ImageUri. Bild only holds the text shown in the form's image
            // box.
            if (item.ImageUri != null)
            {
                BitmapImage bitImg = new BitmapImage();
                bitImg.UriSource= new Uri(item.ImageUri, UriKind.Absolute);
                AnzeigenDetailViewBild.Source = bitImg;
            }
            else
            {
                AnzeigenDetailViewBild.Source = null;
            }
            if (item.Preis != null)
            {
                AnzeigenDetailViewPreis.Text = "Preis:  " + item.Preis;
            }
            else
            {
                AnzeigenDetailViewPreis.Text = "Kein Preis angegeben...";
            }
            if (item.Beschreibung != null)
            {
                AnzeigenDetailViewBeschreibung.Text = item.Beschreibung;
            }
            else
            {
                AnzeigenDetailViewBeschreibung.Text = "Keine Beschreibung vorhanden...";
            }
            // The detail view stays visible until CloseDetailView collapses it.
            AnzeigenDetailView.Visibility = Visibility.Visible;
        }

        // REMARKS, FUNCTION NOT PLACED
        private async void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
        }



        private async void AnzeigeFertigstellen_Click(object sender, RoutedEventArgs e)
        {
            // Any Id other than the "-1" marker set by AddAnzeige_Click is treated as an existing
            // record.
            if (AnzeigeNeuID.Text != "-1")
            {
                await AnzeigeAktualisieren();
            }
            else
            {
                await AnzeigeNeuErstellen();
            }
            // The popup closes only after the save completes; an exception from the save leaves it
            // open.
            if (StandardPopup.IsOpen)
            {
                StandardPopup.IsOpen = false;
            }
        }

        private async void EigeneAnzeigen_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the search, so toggling the checkbox applies the current search text at
            // once.
            Suche_Click(sender, e);
        }

        private async System.Threading.Tasks.Task RefreshEigeneAnzeiges()
        {
            try
            {
                // Loads only rows whose UserID equals the signed-in user's id. After an error the
                // grid is rebound to whatever `anzeigen` held before.
                anzeigen = await anzeigeTable.Where(Anzeige => Anzeige.UserID == user.UserId).ToCollectionAsync();
            }
            catch (MobileServiceInvalidOperationException e)
            {
                await App.AnFensterBinden(new MessageDialog(e.Message, "Error loading items")).ShowAsync();
            }
            AnzeigenGrid.ItemsSource = anzeigen;
        }

        private async System.Threading.Tasks.Task AnzeigeAktualisieren()
        {
            // The Id in the form must match a record in the current collection, because
            // ToArray()[0] throws when nothing matches.
            Anzeige anzeige = anzeigen.Where(Anzeige => Anzeige.Id == AnzeigeNeuID.Text).ToArray()[0];
            anzeige.Beschreibung = AnzeigeNeuBeschreibung.Text;
            // Owner and fields are taken from the current user and form on each save.
            anzeige.UserID = user.UserId;
            anzeige.Titel = AnzeigeNeuTitel.Text;
            anzeige.Bild = AnzeigeNeuBild.Text;
            anzeige.Preis = AnzeigeNeuPreis.Text;
           
            // An empty image box detaches the image by clearing all four blob fields. Otherwise a
            // newly chosen file sets new blob names. With neither, the old blob fields stay.
            if (string.IsNullOrEmpty(anzeige.Bild))
            {
                anzeige.ContainerName = null;
                anzeige.ResourceName = null;
                anzeige.ImageUri = null;
                anzeige.SasQueryString = null;
            }
            else if (media != null)
            {
                anzeige.ContainerName = "anzeigeimages";
                anzeige.ResourceName = media.Name;
            }

            // UpdateAsync may refresh SasQueryString on this object from the service response,
            // which the check below reads.
            await anzeigeTable.UpdateAsync(anzeige);

            // As with insert, the upload runs only when the record carries a SAS string. A loaded ad
            // keeps its SAS string, so the upload also needs a newly chosen file in `media`.
            if (!string.IsNullOrEmpty(anzeige.SasQueryString) && media != null)
            {

                #region " CODE TO UPLOAD A FILE "
                var credentials = new StorageCredentials(anzeige.SasQueryString);
                var imageUri = new Uri(anzeige.ImageUri);

                // Upload the new image as a BLOB from a stream
                var container = new CloudBlobContainer(new Uri(string.Format("https://{0}/{1}", imageUri.Host, anzeige.ContainerName)), credentials);


                using (var fileStream = await media.OpenStreamForReadAsync())
                {
                    CloudBlockBlob blob = container.GetBlockBlobReference(anzeige.ResourceName);
                    await blob.UploadFromStreamAsync(fileStream);
                }
                #endregion

            }
            // Removing and reinserting at the same index raises collection change events, so the
            // grid redraws the edited item in its place.
            int index = anzeigen.IndexOf(anzeige);
            anzeigen.Remove(anzeige);
            anzeigen.Insert(index, anzeige);

        }
         




        private async System.Threading.Tasks.Task AnzeigeNeuErstellen()
        {

            // Built only from the form fields; InsertAnzeige adds blob names when a file has been
            // chosen.
            Anzeige anzeige = new Anzeige
            {
                Beschreibung = AnzeigeNeuBeschreibung.Text,
                UserID = user.UserId,
                Titel = AnzeigeNeuTitel.Text,
                Bild = AnzeigeNeuBild.Text,
                Preis = AnzeigeNeuPreis.Text
            };

            await InsertAnzeige(anzeige);
        }

        private async void AnzeigeLoeschen_Click(object sender, RoutedEventArgs e)
        {
            // Same lookup as AnzeigeAktualisieren: the form's Id must match a record in the
            // current collection.
            Anzeige anzeige = anzeigen.Where(Anzeige => Anzeige.Id == AnzeigeNeuID.Text).ToArray()[0];


            await anzeigeTable.DeleteAsync(anzeige);
            // Removed from the grid only after the service delete succeeds, so a failed delete
            // leaves the record shown.
            anzeigen.Remove(anzeige);

            if (StandardPopup.IsOpen)
            {
                StandardPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Invoked when this page is about to be displayed in a Frame.
        /// </summary>
        /// <param name="e">Event data that describes how this page was reached.  The Parameter
        /// property is typically used to configure the page.</param>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        private void AddAnzeige_Click(object sender, RoutedEventArgs e)
        {
            // Resets the form to "new ad" mode: the marker Id, empty fields, no chosen file and no
            // delete button.
            AnzeigeNeuID.Text = "-1";
            media = null;
            AnzeigeNeuButton.Content = "Anzeige aufgeben";
            AnzeigeNeuTitel.Text = "";
            AnzeigeNeuBild.Text = "";
            AnzeigeNeuBeschreibung.Text = "";
            AnzeigeNeuPreis.Text = "";
            AnzeigeNeuButtonLoeschen.Visibility = Visibility.Collapsed;

            // Opening the popup only when it is closed avoids resetting an open popup.
            if (StandardPopup.IsOpen != true)
            {
                StandardPopup.IsOpen = true;
            }
        }

        #region " MULTIMEDIA INTEGRATION "

        private async void OnTakePhotoClick(object sender, RoutedEventArgs e)
        {

            var captureUI = new CameraCaptureUI();
            // The captured file is held in `media` until the next insert or update uploads it. A
            // cancelled capture returns null and keeps the earlier choice and the field.
            StorageFile foto = await captureUI.CaptureFileAsync(CameraCaptureUIMode.Photo);
            if (foto != null)
            {
                media = foto;
                AnzeigeNeuBild.Text = "Foto bzw. Video aufgenommen";
            }


        }

        private async void OnBrowsePhotoClick(object sender, RoutedEventArgs e)
        {
            
            // Offers only JPEG and PNG files, starting in the Pictures library.
            FileOpenPicker openPicker = new FileOpenPicker();
            openPicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            openPicker.FileTypeFilter.Add(".jpg");
            openPicker.FileTypeFilter.Add(".jpeg");
            openPicker.FileTypeFilter.Add(".png");

            // PickSingleFileAsync returns null when the picker is cancelled; the earlier choice then
            // stays, and the field shows it.
            media = await openPicker.PickSingleFileAsync() ?? media;

            if (media != null)
            {
                // The path also makes Bild non-empty, so a later update keeps the image instead of
                // clearing its blob fields.
                AnzeigeNeuBild.Text = media.Path;

            }


        }

        #endregion

    }
}
