// Stand-in for Jotunn.Configs.RequirementConfig: one ingredient of a piece or recipe, named by item prefab.
using Jotunn.Managers;

namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }

        public int Amount { get; set; }

        public int AmountPerLevel { get; set; }

        public bool Recover { get; set; }

        // The game's requirement, or null when no item prefab has that name.
        public Piece.Requirement GetRequirement()
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                Logger.LogWarning($"Requirement {Item} names no item prefab");
                return null;
            }
            // AmountPerLevel is not copied into the requirement here, unlike Jotunn, which sets
            // m_amountPerLevel from it. Upgraded items therefore cost nothing extra.
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_recover = Recover };
        }

        internal static Piece.Requirement[] GetRequirements(RequirementConfig[] configs)
        {
            var requirements = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement != null)
                {
                    requirements.Add(requirement);
                }
            }
            return requirements.ToArray();
        }
    }
}
