/*
 * Holds the version tag that the server sends as its greeting and the tray shows.
 */
namespace SxtCon {
	
	internal static class Constants {
	    public const string EfcVer = "SXT002";
	}

}
