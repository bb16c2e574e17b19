namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Information of the shop: the three picture sizes (1 to 3) the shop keeps of each picture.
	/// </summary>
	public class ssShopInformation
	{
		public int BildBreite1 { get; set; }
		public int BildHoehe1 { get; set; }
		public int BildBreite2 { get; set; }
		public int BildHoehe2 { get; set; }
		public int BildBreite3 { get; set; }
		public int BildHoehe3 { get; set; }
	}
}
