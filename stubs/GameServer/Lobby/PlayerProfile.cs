// Stand-in for the game's lobby server: a player's profile as the server keeps it, and the rules that change it.
// The rules use the game's own classes (ChestSlotsInfo, LevelsInfo, RatingSystemInfo, VirtualGoodsInfo, SkillSet...).
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.Network.Lobby;
using Client.Network.Lobby.Skills;
using Client.Network.Profile;
using Client.Network.Responses.Lobby;

namespace GameServer
{
    public sealed class PlayerProfile
    {
        public string Id;
        public string Login;
        public string Password;
        public string VkId;
        public string DisplayName;
        public int Gold = Catalog.StartGold;
        public int Silver = Catalog.StartSilver;
        public CharacterType CurCharacterType = Catalog.StartCharacter;
        public readonly List<LinkedAccount> LinkedAccounts = new List<LinkedAccount>();
        public ProfileLevelInfo LevelInfo = new ProfileLevelInfo { level = 1, availableLevelRewards = new int[0], version = 1 };
        public readonly RatingSystemInfo Rating = new RatingSystemInfo { ranksInfo = Catalog.Ranks };
        public readonly ChestSlotsInfo Chests = new ChestSlotsInfo();
        public readonly _CharactersInfo Characters;
        public readonly string[][] Customization;
        public readonly VirtualGoodsInfo Goods = new VirtualGoodsInfo();
        public readonly Dictionary<string, Skill> Skills = new Dictionary<string, Skill>();
        public readonly SkillSet ActiveSkills = new SkillSet();
        public readonly SkillSet PassiveSkills = new SkillSet();
        public int PlayedMatchCount;
        public int SessionNum;
        public WeeklyEventInfo LastWeeklyEvent;
        public readonly Dictionary<string, object> AnalyticsUserData = new Dictionary<string, object>();
        public MatchResultInfo PendingMatchResult;

        public PlayerProfile(string id)
        {
            Id = id;
            for (int i = 0; i < Chests.Slots.Length; i++)
                Chests.Slots[i].SlotNum = i;
            Characters = new _CharactersInfo
            {
                data = Enum.GetValues(typeof(CharacterType)).Cast<CharacterType>().Select(type => new CharacterInfo
                {
                    type = (int)type,
                    needCards = Catalog.CharacterCards,
                    cardCost = Catalog.CharacterCardCost,
                    isBought = Catalog.StartCharacters.Contains(type),
                    typeInfo = new CharacterTypeInfo { passiveAbilities = new CharacterTypeInfo.PassiveAbilityInfo[0] }
                }).ToArray()
            };
            var itemTypes = Enum.GetValues(typeof(ItemType)).Cast<ItemType>().ToArray();
            Customization = Enum.GetValues(typeof(CharacterType)).Cast<CharacterType>()
                .Select(character => itemTypes.Select(type => Catalog.DefaultItem(character, type)).ToArray()).ToArray();
            foreach (var good in Catalog.Goods)
                Goods.AddVGood(good);
            foreach (var skill in Catalog.Skills)
                Skills[skill.Code] = new Skill { Code = skill.Code, type = skill.type, itemId = skill.itemId, cost = skill.cost };
            ActiveSkills.SetSkills(new Skill[ActiveSkills.SlotsCount]);
            PassiveSkills.SetSkills(new Skill[PassiveSkills.SlotsCount]);
        }

        public CharacterInfo Character(CharacterType type)
        {
            return new CharactersInfo(Characters).GetCharacterInfo(type);
        }

        public int Possession(string good)
        {
            return Goods.GetVirtualGoodInfo(good).possessionAmount;
        }

        public void AddGood(string good, int amount)
        {
            var info = Goods.GetVirtualGoodInfo(good);
            info.name = good;
            info.initialized = true;
            info.possessionAmount += amount;
            Goods.SetVGood(info);
        }

        /// <summary>Adds currencies and goods; a chest among the goods is opened.</summary>
        public void Apply(RewardInfo reward)
        {
            if (reward == null)
                return;
            foreach (var currency in reward.currencies ?? new RewardInfo.VirtualGood[0])
                AddCurrency(currency.name, (int)currency.quantity);
            foreach (var good in reward.VGoods ?? new RewardInfo.VirtualGood[0])
                AddGood(good.name, (int)good.quantity);
        }

        private void AddCurrency(string currency, int amount)
        {
            if (currency == Catalog.Gold)
                Gold += amount;
            else if (currency == Catalog.Silver)
                Silver += amount;
        }

        /// <summary>Takes gold and silver if the profile has both, else nothing.</summary>
        public bool Spend(int gold, int silver)
        {
            if (Gold < gold || Silver < silver)
                return false;
            Gold -= gold;
            Silver -= silver;
            return true;
        }

        #region Chests

        /// <summary>Puts a chest into the first free slot, its unlock queued after the latest one's; false if every slot holds one.</summary>
        public bool AddChest(ChestInfo chest)
        {
            var slots = Chests.Slots;
            var last = Chests.GetLastOneInvolved();
            var start = last.IsEmpty || last.endTime < DateTime.UtcNow ? DateTime.UtcNow : last.endTime;
            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i].IsEmpty)
                    continue;
                slots[i] = new ChestSlotInfo { SlotNum = i, chest = chest, endTime = start.AddSeconds(chest.crackingTime) };
                return true;
            }
            return false;
        }

        public OpenChestResponse OpenChest(int slot, bool forcibly)
        {
            var slots = Chests.Slots;
            if (slot < 0 || slot >= slots.Length)
                return new OpenChestResponse { status = OpenChestResponse.Status.UnknownError, error = "No chest slot " + slot };
            var slotInfo = slots[slot];
            if (slotInfo.IsEmpty)
                return new OpenChestResponse { status = OpenChestResponse.Status.ConcurrentAccessError, error = "The slot holds no chest" };
            var cost = slotInfo.GetCrackingCost();
            if (cost > 0 && !forcibly)
                return new OpenChestResponse { status = OpenChestResponse.Status.UnknownError, error = "The chest is still locked" };
            if (!Spend(cost, 0))
                return new OpenChestResponse { status = OpenChestResponse.Status.NotEnoughGold, error = "Not enough gold: the chest costs " + cost };
            Apply(slotInfo.chest.reward);
            slots[slot] = new ChestSlotInfo { SlotNum = slot };
            return new OpenChestResponse { status = OpenChestResponse.Status.Success };
        }

        #endregion

        #region Levels

        public int AddExperience(int experience)
        {
            var oldLevel = LevelInfo.level;
            LevelInfo.experience += experience;
            var newLevel = Math.Max(oldLevel, Catalog.LevelsInfo.GetLevelByExp(LevelInfo.experience).level);
            var rewards = new List<int>(LevelInfo.availableLevelRewards ?? new int[0]);
            for (int level = oldLevel + 1; level <= newLevel; level++)
                rewards.Add(level);
            LevelInfo.level = newLevel;
            LevelInfo.availableLevelRewards = rewards.ToArray();
            LevelInfo.version++;
            return newLevel;
        }

        public string TakeLevelReward(int level)
        {
            if (!LevelInfo.IsRewardAvailable(level))
                return "No reward for level " + level;
            var levelInfo = Catalog.LevelsInfo.GetLevelInfo(level);
            Apply(new RewardInfo { currencies = levelInfo.currenciesReward, VGoods = levelInfo.vGoodsReward });
            LevelInfo.availableLevelRewards = LevelInfo.availableLevelRewards.Where(l => l != level).ToArray();
            LevelInfo.version++;
            return null;
        }

        #endregion

        #region Rating

        /// <summary>Rating points for a place, by the league's match rewards; a league that cannot lose gives no less than 0.</summary>
        public int AddRating(int place)
        {
            var league = Rating.GetCurrentLeagueInfo();
            var points = 0;
            foreach (var reward in (league.matchRewards ?? new LeagueMatchRewardInfo[0]).OrderBy(r => r.place))
            {
                if (place <= reward.place)
                {
                    points = reward.points;
                    break;
                }
            }
            if (points < 0 && !league.canLose)
                points = 0;
            points = Math.Max(points, -(int)Rating.score);
            Rating.score += points;
            var details = Rating.GetUserRatingDetails();
            if (details.currentRankNum > Rating.playersMaxRankNum ||
                details.currentRankNum == Rating.playersMaxRankNum && details.currentLeagueNum > Rating.playersMaxLeagueNum)
            {
                Rating.playersMaxRankNum = details.currentRankNum;
                Rating.playersMaxLeagueNum = details.currentLeagueNum;
            }
            return points;
        }

        #endregion

        #region Characters and customization

        public string SelectCharacter(CharacterType type)
        {
            if (!Character(type).isBought)
                return type + " is not open";
            CurCharacterType = type;
            return null;
        }

        public string OpenCharacter(CharacterType type, bool buyCards)
        {
            var character = Character(type);
            if (character.isBought)
                return type + " is open already";
            var missing = Math.Max(0, character.needCards - character.cardsCount);
            if (missing > 0)
            {
                if (!buyCards)
                    return "Not enough cards: " + missing + " missing";
                if (!Spend((int)Math.Ceiling(missing * character.cardCost), 0))
                    return "Not enough gold for " + missing + " cards";
                character.cardsCount += missing;
            }
            character.cardsCount -= character.needCards;
            character.isBought = true;
            return null;
        }

        public string SetCustomizationItem(CharacterType character, ItemType type, string item)
        {
            if (!Character(character).isBought)
                return character + " is not open";
            if (!Catalog.IsDefaultItem(character, type, item) && Possession(item) <= 0)
                return item + " is not owned";
            Customization[(int)character][(int)type] = item;
            return null;
        }

        /// <summary>Buys a good for its price: soft currency is silver, hard currency is gold.</summary>
        public string BuyGood(string code)
        {
            var info = Goods.GetVirtualGoodInfo(code);
            if (!info.initialized)
                return "Unknown good " + code;
            if (!Spend(info.hardCurrencyCost, info.softCurrencyCost))
                return "Not enough currency for " + code;
            AddGood(code, 1);
            return null;
        }

        public BuyVirtualGoodResponse BuyShopGood(string code)
        {
            var good = Catalog.ShopChests.FirstOrDefault(g => g.code == code);
            if (good.code == null)
                return new BuyVirtualGoodResponse { error = "Unknown good " + code };
            if (!Spend(good.costGold, good.costSilver))
                return new BuyVirtualGoodResponse { error = "Not enough currency for " + code };
            var reward = new RewardInfo { reason = code, currencies = good.content, VGoods = new RewardInfo.VirtualGood[0] };
            Apply(reward);
            return new BuyVirtualGoodResponse { rewardInfo = reward };
        }

        #endregion

        #region Skills

        private Skill FindSkill(string code, out string error)
        {
            Skill skill = null;
            error = code == null || !Skills.TryGetValue(code, out skill) ? "Unknown skill " + code : null;
            return skill;
        }

        private SkillSet SetOf(Skill skill)
        {
            return skill != null && skill.type == SkillType.Active ? ActiveSkills : PassiveSkills;
        }

        public string PurchaseSkill(string code, int slot)
        {
            var skill = FindSkill(code, out var error);
            if (skill == null)
                return error;
            if (skill.count > 0)
                return code + " is owned already";
            if (!Spend(0, skill.cost))
                return "Not enough silver for " + code;
            skill.count = 1;
            return SetSkillSlot(code, slot);
        }

        /// <summary>Level n to n+1 costs the silver of SkillSystem.SkillUpgradeInfo n-1.</summary>
        public string UpgradeSkill(string code)
        {
            var skill = FindSkill(code, out var error);
            if (skill == null)
                return error;
            if (skill.count == 0)
                return code + " is not owned";
            if (skill.count > Catalog.SkillUpgrades.Length)
                return code + " has its last level";
            if (!Spend(0, Catalog.SkillUpgrades[skill.count - 1].silverCost))
                return "Not enough silver to upgrade " + code;
            skill.count++;
            return null;
        }

        /// <summary>A skill into a slot; slot -1 takes an equipped skill out, or puts it into a free slot; no skill empties the slot.</summary>
        public string SetSkillSlot(string code, int slot)
        {
            if (code == null)
            {
                var current = PassiveSkills.GetSkill(slot);
                if (current == null)
                    return "The slot is empty";
                PassiveSkills.UnequipSkill(current);
                return null;
            }
            var skill = FindSkill(code, out var error);
            if (skill == null)
                return error;
            if (skill.count == 0)
                return code + " is not owned";
            var set = SetOf(skill);
            if (slot >= set.SlotsCount)
                return "No skill slot " + slot;
            if (slot < 0)
            {
                if (skill.isEquipped)
                {
                    set.UnequipSkill(skill);
                    return null;
                }
                if (!set.HasEmptySlot)
                    return "No free skill slot";
            }
            else if (skill.isEquipped)
            {
                set.UnequipSkill(skill);
            }
            set.SetSkillInSlot(skill, slot);
            return null;
        }

        #endregion

        #region Linked accounts

        public void LinkVk(string vkId)
        {
            VkId = vkId;
            if (!LinkedAccounts.Contains(LinkedAccount.Vk))
                LinkedAccounts.Add(LinkedAccount.Vk);
        }

        public void UnlinkVk()
        {
            VkId = null;
            LinkedAccounts.Remove(LinkedAccount.Vk);
        }

        #endregion
    }
}
