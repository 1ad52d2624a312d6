/*
 * Holds a fixed table pairing each WebView2 SDK file name with an expected digest; nothing in this
 * file reads it.
 */
namespace DMAIPro
{
    // SHA-256 of the WebView2 SDK files.
    static class SdkPins
    {
        /// <summary>
        /// Each row holds two strings: the file name, then its lowercase hex digest.
        /// </summary>
        public static readonly string[][] Files = new string[][]
        {
            new string[] { "Microsoft.Web.WebView2.Core.dll",    "e6f54c8ce208e3797c427d01ad671b47cb25abc85604753d6ec2546d0ffef550" },
            new string[] { "Microsoft.Web.WebView2.WinForms.dll", "cc3d2937c350a4f5e20399855bcab4fe695a395308feb2ed67394faa6a1ae849" },
            new string[] { "WebView2Loader.dll",                 "c66e4a92fdc7a216118e43b7a5024ea2200e8c43f9310bf20d96a0084f82c5bc" },
        };
    }
}
