namespace LandeLor.Config
{
    /// <summary>The names of the special features a unit can have switched on (DmsUnitActivatedSpecialFeatures).</summary>
    public static class FeaturesNames
    {
        public const string EXTRA_FIELDS_WITH_ALERTS = "EXTRA_FIELDS_WITH_ALERTS";
    }
}
