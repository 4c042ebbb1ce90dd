namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// What a built box gives its base.
    /// </summary>
    public struct BoxReward
    {
        public BoxReward(BoxRewardKind kind, ItemType item = ItemType.None, ItemType alternateItem = ItemType.None,
            bool isSuperHellmet = false, VehicleType vehicle = VehicleType.None)
        {
            Kind = kind;
            Item = item;
            AlternateItem = alternateItem;
            IsSuperHellmet = isSuperHellmet;
            Vehicle = vehicle;
        }

        public BoxRewardKind Kind { get; }
        public ItemType Item { get; }
        /// <summary>AlternatingItem: every second build gives this item instead of Item.</summary>
        public ItemType AlternateItem { get; }
        public bool IsSuperHellmet { get; }
        public VehicleType Vehicle { get; }
    }
}
