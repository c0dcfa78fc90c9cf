// Stand-in for the game's lobby server: its tables (levels, leagues, chests, goods, characters, skills), which the game's
// server held and sent to the client. Names the client itself knows (currencies, access items, default items) are the game's;
// customization items and skills come from the game's own item tables when they load.
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.Network.Lobby;
using Client.Network.Lobby.Skills;

namespace GameServer
{
    public static class Catalog
    {
        public const string Gold = "Gold";
        public const string Silver = "Silver";
        public const int StartGold = 50;
        public const int StartSilver = 500;
        public const int SkillCost = 200;
        public const CharacterType StartCharacter = CharacterType.SpecialForce;
        public static readonly CharacterType[] StartCharacters = { CharacterType.SpecialForce, CharacterType.Bandit };
        public const int CharacterCards = 20;
        public const int CharacterCardCost = 5;

        public static readonly string[] WeeklyLeaderboards = { "kills", "wins" };
        public static readonly float[] WeeklyWeights = { 1f, 10f };

        public static readonly ChestInfo[] Chests =
        {
            Chest("Common", 3, Reward("chest", Silver, 60)),
            Chest("Rare", 8, Reward("chest", Silver, 150, Gold, 5)),
            Chest("Epic", 12, Reward("chest", Silver, 400, Gold, 15)),
            Chest("Legendary", 24, Reward("chest", Silver, 1000, Gold, 40))
        };

        /// <summary>The "Chest" category of the shop: a chest bought is opened at once.</summary>
        public static readonly VirtualGood[] ShopChests =
        {
            ShopChest("Common", 0, 200),
            ShopChest("Rare", 30, 0),
            ShopChest("Epic", 80, 0)
        };

        public static readonly LevelInfo[] Levels = BuildLevels();
        public static readonly RankInfo[] Ranks = BuildRanks();
        public static readonly SkillSystem.SkillUpgradeInfo[] SkillUpgrades =
        {
            new SkillSystem.SkillUpgradeInfo { silverCost = 300 },
            new SkillSystem.SkillUpgradeInfo { silverCost = 600 },
            new SkillSystem.SkillUpgradeInfo { silverCost = 1200 }
        };

        public static readonly TournamentRewardInfo[] WeeklyRewards =
        {
            new TournamentRewardInfo { placeRequirement = 1, chests = new[] { Chests[2] }, reward = Reward("weeklyEvent", Gold, 20) },
            new TournamentRewardInfo { placeRequirement = 3, chests = new[] { Chests[1] }, reward = Reward("weeklyEvent", Silver, 300) },
            new TournamentRewardInfo { placeRequirement = 10, chests = new[] { Chests[0] }, reward = Reward("weeklyEvent", Silver, 100) }
        };

        /// <summary>The goods a profile can own: the access items and the customization items of the game's tables.</summary>
        public static readonly VirtualGoodInfo[] Goods = BuildGoods();

        /// <summary>The skills of the game's item tables (code, active or passive).</summary>
        public static readonly Skill[] Skills = BuildSkills();

        public static readonly LevelsInfo LevelsInfo = BuildLevelsInfo();

        public static ChestInfo ChestFor(int place)
        {
            return place == 1 ? Chests[1] : Chests[0];
        }

        public static string DefaultItem(CharacterType character, ItemType type)
        {
            return type == ItemType.Skin ? string.Format("Base{0}Skin", character) : "Default" + type;
        }

        public static bool IsDefaultItem(CharacterType character, ItemType type, string name)
        {
            if (name == DefaultItem(character, type))
                return true;
            try
            {
                var item = CustomizationItemsInfo.GetItem(character, type, name);
                return item != null && item.isDefault;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ChestInfo Chest(string name, int hours, RewardInfo reward)
        {
            return new ChestInfo { name = name, crackingTime = hours * 3600, reward = reward };
        }

        private static VirtualGood ShopChest(string chest, int gold, int silver)
        {
            var info = Chests.First(c => c.name == chest);
            return new VirtualGood
            {
                code = "shop_" + chest, name = chest, description = "chest_" + chest, content = info.reward.currencies,
                costGold = gold, costSilver = silver
            };
        }

        public static RewardInfo Reward(string reason, params object[] currencies)
        {
            var goods = new List<RewardInfo.VirtualGood>();
            for (int i = 0; i + 1 < currencies.Length; i += 2)
                goods.Add(new RewardInfo.VirtualGood { name = (string)currencies[i], quantity = Convert.ToSingle(currencies[i + 1]) });
            return new RewardInfo { reason = reason, currencies = goods.ToArray(), VGoods = new RewardInfo.VirtualGood[0] };
        }

        private static LevelInfo[] BuildLevels()
        {
            int[] exp = { 0, 100, 250, 450, 700, 1000, 1400, 1900, 2500, 3200 };
            var levels = new LevelInfo[exp.Length];
            for (int i = 0; i < exp.Length; i++)
            {
                int level = i + 1;
                var goods = new List<RewardInfo.VirtualGood>();
                if (level == 2)
                    goods.Add(new RewardInfo.VirtualGood { name = RatingSystemInfo.accessItemName, quantity = 1 });
                if (level == 4)
                    goods.Add(new RewardInfo.VirtualGood { name = WeeklyEventInfo.accessItemName, quantity = 1 });
                var currencies = new List<RewardInfo.VirtualGood> { new RewardInfo.VirtualGood { name = Silver, quantity = 100 * level } };
                if (level % 2 == 0)
                    currencies.Add(new RewardInfo.VirtualGood { name = Gold, quantity = 5 * level });
                levels[i] = new LevelInfo
                {
                    level = level, expRequirement = exp[i], currenciesReward = level == 1 ? new RewardInfo.VirtualGood[0] : currencies.ToArray(),
                    vGoodsReward = goods.ToArray()
                };
            }
            return levels;
        }

        private static LevelsInfo BuildLevelsInfo()
        {
            var info = new LevelsInfo();
            foreach (var level in Levels)
                info.SetLevelInfo(level);
            return info;
        }

        private static RankInfo[] BuildRanks()
        {
            // Bronze, Silver, Gold: three leagues each; Bronze cannot lose points.
            int[][] bounds =
            {
                new[] { 0, 100, 200, 300 },
                new[] { 300, 450, 600, 750 },
                new[] { 750, 1000, 1250, -1 }
            };
            string[] rewards = { "Common", "Rare", "Epic" };
            var ranks = new RankInfo[bounds.Length];
            for (int rank = 0; rank < bounds.Length; rank++)
            {
                var leagues = new LeagueInfo[3];
                for (int league = 0; league < leagues.Length; league++)
                {
                    var upper = bounds[rank][league + 1];
                    leagues[league] = new LeagueInfo
                    {
                        minPoints = bounds[rank][league],
                        maxPoints = upper == -1 ? -1 : upper - 1,
                        canLose = rank > 0,
                        rewardName = rewards[rank],
                        matchRewards = new[]
                        {
                            new LeagueMatchRewardInfo { place = 1, points = 30 },
                            new LeagueMatchRewardInfo { place = 3, points = 20 },
                            new LeagueMatchRewardInfo { place = 5, points = 10 },
                            new LeagueMatchRewardInfo { place = 10, points = 0 },
                            new LeagueMatchRewardInfo { place = int.MaxValue, points = -10 }
                        }
                    };
                }
                ranks[rank] = new RankInfo { leagues = leagues };
            }
            return ranks;
        }

        private static VirtualGoodInfo[] BuildGoods()
        {
            var goods = new List<VirtualGoodInfo>
            {
                new VirtualGoodInfo { name = RatingSystemInfo.accessItemName, initialized = true },
                new VirtualGoodInfo { name = WeeklyEventInfo.accessItemName, initialized = true }
            };
            try
            {
                CustomizationItemsInfo.Init();
                foreach (CharacterType character in Enum.GetValues(typeof(CharacterType)))
                {
                    foreach (ItemType type in Enum.GetValues(typeof(ItemType)))
                    {
                        for (int i = 0; i < CustomizationItemsInfo.GetCount(character, type); i++)
                        {
                            var item = CustomizationItemsInfo.GetItem(character, type, i);
                            if (item == null || item.isDefault || goods.Any(g => g.name == item.name))
                                continue;
                            goods.Add(new VirtualGoodInfo { name = item.name, softCurrencyCost = 250 << (int)item.rarity, initialized = true });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Lobby: no customization items (the game's item tables did not load: " + e.Message + ")");
            }
            return goods.ToArray();
        }

        private static Skill[] BuildSkills()
        {
            try
            {
                SkillSystem.Init();
                return SkillSystem.skills.Values.Concat(SkillSystem.passiveSkills.Values)
                    .Select(s => new Skill { Code = s.Code, type = s.type, itemId = s.itemId, cost = SkillCost }).ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine("Lobby: no skills (the game's item tables did not load: " + e.Message + ")");
                return new Skill[0];
            }
        }
    }
}
