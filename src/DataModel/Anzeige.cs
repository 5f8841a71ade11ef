namespace ZUMOAPPNAME.DataModel
{
    // One ad as the mobile service's Anzeige table holds it.
    public class Anzeige
    {
        public string Id { get; set; }
        public string Titel { get; set; }
        public string Bild { get; set; }
        public string Beschreibung { get; set; }
        public string Preis { get; set; }
        public string UserID { get; set; }

        // Name the blob of the ad's image; the service's script answers them with the blob's
        // address and a write SAS for the upload.
        public string ContainerName { get; set; }
        public string ResourceName { get; set; }
        public string ImageUri { get; set; }
        public string SasQueryString { get; set; }
    }
}
