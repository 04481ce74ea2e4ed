/*
 * Lazily loads and caches one ResourceManager over the bririzoServerResources resources embedded
 * in the executing assembly.
 */
using System.Resources;
using System.Reflection;

namespace ixroVio
{
	public static class bririzoServerCommon
	{
		private static ResourceManager fRsrcManager;
		public static ResourceManager ResourceManager
		{
			get
			{
				if (fRsrcManager == null)
					fRsrcManager = new ResourceManager("ixroVio.bririzoServerResources", Assembly.GetExecutingAssembly());
				return fRsrcManager;
			}
		}
	}
}
