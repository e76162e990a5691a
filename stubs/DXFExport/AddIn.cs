// Stand-in for the SolidWorks add-in DXFExport.dll, which is not part of this repo: one public
// COM-visible class, so that the setup has a real assembly to carry, register and remove.
using System.Runtime.InteropServices;

namespace DXFExport
{
	[ComVisible(true)]
	[Guid("5B0E6F2A-3C1D-4E8F-9A7B-2D4C6E8F0A1B")]
	[ProgId("DXFExport.AddIn")]
	public class AddIn
	{
	}
}
