using System;

namespace solvinor.PdfWriter.Example {
	// A caller of the library: its 16 arguments are those of UploadUtility.UploadFile4, in order.
	static class Program {

		static int Main(string[] a) {
			try {
				new UploadUtility().UploadFile4(a[0], a[1], a[2], int.Parse(a[3]), a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);
				Console.WriteLine("Uploaded.");
				return 0;
			}
			catch (Exception ex) {
				Console.WriteLine(ex.Message);
				return 1;
			}
		}

	}
}
