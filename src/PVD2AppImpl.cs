/*
 * Public factory that returns the internal PVD2App behind the IPVD2App interface.
 */
using PVD2Model.Implementation;

namespace PVD2Model
{
	public class PVD2AppImpl
	{
		static IPVD2App DoCreate(PVD2AppArgs inArgs)
		{
			return new PVD2App(inArgs);
		}

		public static IPVD2App Create(PVD2AppArgs inArgs)
		{
			return DoCreate(inArgs);
		}
	}
}
