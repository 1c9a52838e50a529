// Stand-in of the game (TaleWorlds.CampaignSystem.Roster): a party's list of troops and their counts.
using System.Collections.Generic;

namespace TaleWorlds.CampaignSystem.Roster
{
    public record struct TroopRosterElement(CharacterObject Character, int Number);

    public class TroopRoster
    {
        private readonly List<TroopRosterElement> _elements = new List<TroopRosterElement>();

        /// <summary>Adds to (or, with a negative count, takes from) a troop's count; a count of 0 drops it.</summary>
        public void AddToCounts(CharacterObject character, int count)
        {
            int index = _elements.FindIndex(e => e.Character == character);
            int number = (index < 0 ? 0 : _elements[index].Number) + count;
            if (index < 0)
            {
                _elements.Add(new TroopRosterElement(character, number));
            }
            else if (number > 0)
            {
                _elements[index] = new TroopRosterElement(character, number);
            }
            else
            {
                _elements.RemoveAt(index);
            }
        }

        public List<TroopRosterElement> GetTroopRoster() => new List<TroopRosterElement>(_elements);

        public int GetElementNumber(CharacterObject character) => _elements.Find(e => e.Character == character).Number;

        public bool Contains(CharacterObject character) => GetElementNumber(character) > 0;
    }
}
