#pragma warning disable 1591

namespace RemoteApp.Forms.Droid {
	
	
	public partial class Resource {
		
		public partial class Styleable {
#pragma warning disable 1591
					static 
#pragma warning restore 1591
			Styleable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Styleable() { }
		}

		public partial class Xml {
			
			// aapt resource value: 0x7f0c0000
			public const int xamarin_essentials_fileprovider_file_paths = 2131755008;
#pragma warning disable 1591
					static 
#pragma warning restore 1591
			Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Xml() { }
		}
	}
}
#pragma warning restore 1591
