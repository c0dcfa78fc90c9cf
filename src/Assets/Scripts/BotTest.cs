/*
 * Defines fixed test scenarios for a bot tester. Each BotTest pairs one player's starting health
 * and position with an array of opposing bots' settings, and the static tests array holds two such
 * scenarios. All the data lives in public mutable fields, so any code that edits an entry changes
 * it for every later reader.
 */
using UnityEngine;

namespace Client.Game
{
    /// <summary>
    /// Holds only data and has no methods.
    /// </summary>
    internal class BotTest
    {
        /// <summary>
        /// Параметры игрока (человека)
        /// </summary>
        public Settings playerSettings;
        /// <summary>
        /// Параметры ботов - противников
        /// </summary>
        public Settings[] botSettings;

        /// <summary>
        /// Параметры одного игрока
        /// </summary>
        public struct Settings
        {
            /// <summary>
            /// Количество жизней
            /// </summary>
            public int health;
            /// <summary>
            /// Позиция
            /// </summary>
            public Vector3 position;
        }

        /// <summary>
        /// Сценарии бота-тестировщика
        /// </summary>
        public static BotTest[] tests = new BotTest[]
        {
            new BotTest()
            {
                // In the first scenario the player starts with 100 health at (197, 1, -228), three
                // units along z from the first bot.
                playerSettings = new Settings()
                {
                    health = 100,
                    position = new Vector3(197, 1, -228)
                },
                botSettings = new Settings[]
                {
                    new Settings()
                    {
                        // Bot health here differs from the player's: 150 is above the player's
                        // 100, while the next bot's 50 is below it.
                        health = 150,
                        position = new Vector3(197, 1,-225)
                    },
                    new Settings()
                    {
                        health = 50,
                        position = new Vector3(193, 1,-222)
                    }
                }
            },
            new BotTest()
            {
                playerSettings = new Settings()
                {
                    health = 200,
                    position = new Vector3(209, 1, -207)
                },
                botSettings = new Settings[]
                {
                    new Settings()
                    {
                        // In the second scenario both bots have 50 health against the player's
                        // 200. They are offset from the player at (209, 1, -207) by (3, 0, -2) and
                        // (-2, 0, 3).
                        health = 50,
                        position = new Vector3(212, 1,-209)
                    },
                    new Settings()
                    {
                        health = 50,
                        position = new Vector3(207, 1,-204)
                    }
                }
            },
        };
    }
}
