/*
 * Derives either a guest name or a fake user profile deterministically from a 64-bit seed, so the
 * same seed always yields the same result. Each method seeds its own local state and then makes a
 * fixed series of draws. GenerateRandomUser first draws the flags that choose gender, name lists
 * and surname style, then indexes into the static arrays, then draws an avatar number. Because all
 * picks share one stream, adding, removing or reordering a draw changes the output for existing
 * seeds.
 */
namespace Client.Game
{
public static class RandomUserGenerator
{
    static string[] femaleFirstName = { "Алиса", "Танечка", "Софья", "Женечка", "Наташа", "Ленка", "Анюта", "Катя", "Лиля", "Лина", "Яна", "Эрика" };
    static string[] femaleFirstNameLat = { "Natasha", "Sofia", "Sveta", "Frosty", "Misty", "Jeannett", "Julia", "Lera", "Olesya", "Alyona" };

    static string[] maleFirstName = { "Эдик", "Рома", "Роман", "Антон", "Серега", "Димыч", "Дмитрий", "Кирилл", "Михаил", "Александр", "Митяй", "Павел", "Егор", "Абдул", "Илья", "Слава", "Ярослав", "Стас", "Серый", "Вячеслав", "Дима" };
    static string[] maleFirstNameLat = { "Edward", "Konstantin", "Anton", "Max", "David", "Vlad", "Ramzan", "Vladimir" };

    static string[] unisexSecondName = { "Кутценко", "Коваленко", "Черевко", "Рубан", "Сорока", "Ли", "Коротких", "Зубко", "Дрищенко", "Проданюк", "Мороз", "Гуц", "Коробер", "Франюк" };
    static string[] unisexSecondNameLat =    { "Kutcenko", "Kovalenko", "Koval", "Ruban", "Soroka", "Li", "Korotkikh", "Zubko", "Drushenko", "Prodanyuk", "Moroz", "Simonenko", "Dubovik", "Putin", "Pinus" };

    static string[] maleSecondName = { "Шарифов", "Зорин", "Исаев", "Игнатов", "Федоров", "Пушнин", "Борщев", "Измайлов", "Фокин", "Арсакаев", "Франючкин", "Крючков", "Лямин", "Ястребов", "Черноусов", "Копейкин", "Петушков", "Громов", "Петров", "Качков", "Сиприн", "Дулин", "Лохматов", "Блинов" };
    static string[] maleSecondNameLat = { "Morozov", "Apanasov", "Lyabnikhov", "Nesterov", "Abrashin", "Arshavin", "Shatalov", "Kovalev", "Durnev" };

    static string[] nickFirstName = { "Nestro", "Tanaka", "Deyama" };
    /// <summary>
    /// "Toshimitsu" appears twice here, so it is picked with twice the weight of the other entries,
    /// 2 in 12.
    /// </summary>
    static string[] nickSecondName = { "Takashi", "Toshimitsu", "Nara", "Elixir", "Mur", "Krit", "Dark", "Sky", "Moro", "Kun", "Geneva", "Toshimitsu" };

    public static string GenerateRandomUserName(ulong seed)
    {
        string name = "Guest";
        RNGState state = default(RNGState);
       
        RandomXoroshiro.Seed(ref state, seed);
        // NextInt(8000) gives 0 to 7999, so the number ranges from 1000 to 8999; for example, a
        // draw of 234 yields "Guest1234".
        int userNumber = RandomXoroshiro.NextInt(ref state, 8000) + 1000;
        return name + userNumber;
    }

    public struct User
    {
        public string firstName;
        public string secondName;
        public string avatar;
    }

    public static User GenerateRandomUser(ulong seed)
    {
        RNGState state = default(RNGState);
        RandomXoroshiro.Seed(ref state, seed);

        // A draw of 0 to 21 that is above 3 makes 18 of the 22 outcomes male, and the next line
        // sets isRus on 3 of 22.
        bool isMale = RandomXoroshiro.NextInt(ref state, 22) > 3;
        bool isRus = RandomXoroshiro.NextInt(ref state, 22) < 3;
        bool isNick = RandomXoroshiro.NextInt(ref state, 15) < 3;
        // When isNick is true, the || skips this draw, so every later pick reads from a different
        // position in the stream.
        bool isNickSecondName = isNick || RandomXoroshiro.NextInt(ref state, 15) < 3;
        // This flag is set on 5 of 18 outcomes and is drawn even when a nick surname will take
        // precedence over it.
        bool useUnisexName = RandomXoroshiro.NextInt(ref state, 18) < 5;

        User user = new User();


        if (isMale)
        {
            // With isRus set, names come from the Lat arrays or the nick arrays; otherwise they
            // come from the non-Lat arrays, which have no nick option.
            if(isRus)
            {
                if(isNick)
                {
                    // Each index comes from NextInt with the array's length, so every entry is
                    // equally likely and the index is always in range.
                    user.firstName = nickFirstName[RandomXoroshiro.NextInt(ref state, nickFirstName.Length)];
                }
                else
                {
                    user.firstName = maleFirstNameLat[RandomXoroshiro.NextInt(ref state, maleFirstNameLat.Length)];
                }

                if (isNickSecondName)
                {
                    user.secondName = nickSecondName[RandomXoroshiro.NextInt(ref state, nickSecondName.Length)];
                }
                else if (useUnisexName)
                {
                    user.secondName = unisexSecondNameLat[RandomXoroshiro.NextInt(ref state, unisexSecondNameLat.Length)];
                }
                else
                {
                    user.secondName = maleSecondNameLat[RandomXoroshiro.NextInt(ref state, maleSecondNameLat.Length)];
                }
            }
            else
            {
                user.firstName = maleFirstName[RandomXoroshiro.NextInt(ref state, maleFirstName.Length)];
                if (useUnisexName)
                {
                    user.secondName = unisexSecondName[RandomXoroshiro.NextInt(ref state, unisexSecondName.Length)];
                }
                else
                {
                    user.secondName = maleSecondName[RandomXoroshiro.NextInt(ref state, maleSecondName.Length)];
                }
            }
            // The avatar number is 1 to 82 here and 1 to 88 in the other branch. It is drawn after
            // the names, so the branch taken shifts which value it gets.
            user.avatar = "http://randomuser.ru/images/men/thumb/" + (RandomXoroshiro.NextInt(ref state, 82) + 1).ToString() + ".jpg";
        }
        else
        {
            if (isRus)
            {
                if (isNick)
                {
                    user.firstName = nickFirstName[RandomXoroshiro.NextInt(ref state, nickFirstName.Length)];
                }
                else
                {
                    user.firstName = femaleFirstNameLat[RandomXoroshiro.NextInt(ref state, femaleFirstNameLat.Length)];
                }

                if (isNickSecondName)
                {
                    user.secondName = nickSecondName[RandomXoroshiro.NextInt(ref state, nickSecondName.Length)];
                }
                else if (useUnisexName)
                {
                    user.secondName = unisexSecondNameLat[RandomXoroshiro.NextInt(ref state, unisexSecondNameLat.Length)];
                }
                else
                {
                    // Female surnames reuse the male list with a suffix appended, since there is
                    // no separate female surname array.
                    user.secondName = maleSecondNameLat[RandomXoroshiro.NextInt(ref state, maleSecondNameLat.Length)] + "a";
                }
            }
            else
            {
                user.firstName = femaleFirstName[RandomXoroshiro.NextInt(ref state, femaleFirstName.Length)];
                if (useUnisexName)
                {
                    user.secondName = unisexSecondName[RandomXoroshiro.NextInt(ref state, unisexSecondName.Length)];
                }
                else
                {
                    user.secondName = maleSecondName[RandomXoroshiro.NextInt(ref state, maleSecondName.Length)] + "а";
                }
            }
            user.avatar = "http://randomuser.ru/images/women/thumb/" + (RandomXoroshiro.NextInt(ref state, 88) + 1).ToString() + ".jpg";

        }

        return user;
    }
}
}
