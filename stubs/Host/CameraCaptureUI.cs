// Device stand-in for the camera, which this host does not have (CameraCaptureUI returns null):
// each photo it "takes" is a blank placeholder image in the temporary folder.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Storage;

namespace Windows.Media.Capture
{
    public sealed class CameraCaptureUI
    {
        public async Task<StorageFile> CaptureFileAsync(CameraCaptureUIMode mode)
        {
            string pfad = Path.Combine(Path.GetTempPath(), $"Foto_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            using (var bitmap = new SKBitmap(640, 480))
            using (var datei = File.Create(pfad))
            {
                bitmap.Erase(SKColors.White);
                bitmap.Encode(datei, SKEncodedImageFormat.Png, 100);
            }
            return await StorageFile.GetFileFromPathAsync(pfad);
        }
    }
}
