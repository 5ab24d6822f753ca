namespace Plugin.EvbeNor.App.Models.Config
{
    public interface IConnectionConfig
    {
        /// <summary>
        /// A plain bool, so an unset value reads as false.
        /// </summary>
        bool Enable { get; set; }
        string JoinUsUrl { get; set; }
        string Key { get; set; }
        string RestaurantCode { get; set; }
    }
}
