// Stand-in of the game (TaleWorlds.CampaignSystem.Settlements): a settlement and its owner clan.
namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement
    {
        private Clan _ownerClan;

        /// <summary>Castles and towns are fortifications; villages are not.</summary>
        public Settlement(string name, bool isFortification)
        {
            Name = name;
            IsFortification = isFortification;
        }

        public string Name { get; }
        public bool IsFortification { get; }

        public Clan OwnerClan
        {
            get => _ownerClan;
            set
            {
                _ownerClan?.SettlementList.Remove(this);
                _ownerClan = value;
                _ownerClan?.SettlementList.Add(this);
            }
        }

        public override string ToString() => Name;
    }
}
