/*
 * Declares the COM dual interface that outside callers use to reach the PDF printer utilities:
 * printing and waiting for files, merging, signing and encrypting PDFs, reading printer details
 * and reading or writing INI values. Callers can bind early through the vtable or late through
 * IDispatch by the fixed DispId numbers, so both member order and DispIds form the contract. Only
 * signatures are declared here; the behaviour lies in the implementing class.
 */
using System.Runtime.InteropServices;

namespace solvinor.PdfWriter
{
    /// <summary>
    /// The Guid is the interface identity that COM clients bind to. A dual interface is laid out in
    /// declaration order, so changing the Guid, or adding, removing or reordering members after
    /// clients are built, breaks early-bound callers.
    /// </summary>
    [Guid("21742CFC-BDC9-4B3A-B58F-459B473305FC"), InterfaceType(ComInterfaceType.InterfaceIsDual), ComVisible(true)]
    internal interface IPdfUtil
    {
        #region Methods
        
        /// <summary>
        /// Late-bound callers such as scripts invoke members by DispId, so each must stay unique
        /// and unchanged. The numbers need not follow declaration order, as DefaultPrinterName's 5
        /// shows.
        /// </summary>
        [DispId(1)]
        bool PrintFile(string fileName, string printerName);
        [DispId(2)]
        bool WaitForFile(string path, int timeoutMilliseconds);
        [DispId(3)]
        string GetPrinterAppFolder(string printerName);
        [DispId(4)]
        string GetPrinterVersion(string printerName);

        /// <summary>
        /// COM marshals the string array as a SAFEARRAY; Merge2 offers the same operation with the
        /// names passed in one string.
        /// </summary>
        [DispId(8)]
        void Merge(string[] inputFileNames, string outputFileName, string printerName, int timeoutMilliseconds);
        /// <summary>
        /// Returns object[] so that late-bound callers receive a variant array they can iterate.
        /// </summary>
        [DispId(9)]
        object[] GetCompatiblePrinters();
        
        /// <summary>
        /// Takes the certificate as a file plus its password; SignPdfByThumbprint takes the same
        /// placement and reason fields but selects the certificate from a store instead.
        /// </summary>
        [DispId(10)]
        void SignPdf(
            string printerName, 
            string inputFileName,
            string outputFileName,
            string certificateFileName,
            string certificatePassword, 
            string signReason,
            string signContact, 
            string signLocation, 
            bool displaySignature, 
            float signLLX, 
            float signLLY, 
            float signRUX,
            float signRUY, 
            int signPage);

        [DispId(11)]
        string EncryptSetting(string input);

        [DispId(12)]
        string DecryptSetting(string input);

        [DispId(13)]
        void PrintPdf(
            string pdfFileName,
            string printerSelection,
            string printToPrinterName,
            string pdfPrinterName,
            bool showProgress,
            int bitsPerPixel,
            string documentName,
            int maxResolution,
            bool scaleToFit,
            int firstPage,
            int lastPage,
            int timeoutMilliseconds);

        /// <summary>
        /// Repeats SignPdf's parameters and appends the same owner and user passwords,
        /// encryptionType and eight permission flags that EncryptPdf takes.
        /// </summary>
        [DispId(14)]
        void SignPdfEx(
            string printerName,
            string inputFileName,
            string outputFileName,
            string certificateFileName,
            string certificatePassword,
            string signReason,
            string signContact,
            string signLocation,
            bool displaySignature,
            float signLLX,
            float signLLY,
            float signRUX,
            float signRUY,
            int signPage,
            string ownerPassword,
            string userPassword,
            string encryptionType,
            bool allowAssembly,
            bool allowCopy,
            bool allowDegradedPrinting,
            bool allowFillIn,
            bool allowModifyAnnotations,
            bool allowModifyContents,
            bool allowPrinting,
            bool allowScreenReaders);

        [DispId(15)]
        void SignPdfByThumbprint(
            string printerName,
            string inputFileName,
            string outputFileName,
            string certificateThumbprint,
            string certificateStoreName,
            string certificateStoreLocation,
            string signReason,
            string signContact,
            string signLocation,
            bool displaySignature,
            float signLLX,
            float signLLY,
            float signRUX,
            float signRUY,
            int signPage);

        /// <summary>
        /// Stands to SignPdfByThumbprint as SignPdfEx stands to SignPdf, appending the encryption
        /// and permission parameters.
        /// </summary>
        [DispId(16)]
        void SignPdfByThumbprintEx(
            string printerName,
            string inputFileName,
            string outputFileName,
            string certificateThumbprint,
            string certificateStoreName,
            string certificateStoreLocation,
            string signReason,
            string signContact,
            string signLocation,
            bool displaySignature,
            float signLLX,
            float signLLY,
            float signRUX,
            float signRUY,
            int signPage,
            string ownerPassword,
            string userPassword,
            string encryptionType,
            bool allowAssembly,
            bool allowCopy,
            bool allowDegradedPrinting,
            bool allowFillIn,
            bool allowModifyAnnotations,
            bool allowModifyContents,
            bool allowPrinting,
            bool allowScreenReaders);

        [DispId(17)]
        void WriteIniString(string fileName, string sectionName, string valueName, string value);

        [DispId(18)]
        string ReadIniString(string fileName, string sectionName, string valueName, string defaultValue);


        [DispId(19)]
        void EncryptPdf(
            string printerName,
            string inputFileName,
            string outputFileName,
            string ownerPassword,
            string userPassword,
            string encryptionType,
            bool allowAssembly,
            bool allowCopy,
            bool allowDegradedPrinting,
            bool allowFillIn,
            bool allowModifyAnnotations,
            bool allowModifyContents,
            bool allowPrinting,
            bool allowScreenReaders);

        [DispId(20)]
        bool HasDistiller(string printerName, string distillerType);

        /// <summary>
        /// Callers that cannot easily build a string array can pass all input names in one string;
        /// how that string is split is left to the implementation.
        /// </summary>
        [DispId(21)]
        void Merge2(string inputFileNames, string outputFileName, string printerName, int timeoutMilliseconds);

        [DispId(22)]
        string GetWindowsDefaultPrinterName();

        [DispId(23)]
        bool AllowExecute(string printerName);

        #endregion Methods

        #region Properties

        /// <summary>
        /// Has only a getter, so COM exposes it as a read-only property.
        /// </summary>
        [DispId(5)]
        string DefaultPrinterName { get; }

        #endregion Properties
    }
}
