// Stand-in for Emotes, a type of the game: the gestures a character can play, NONE last (the count).
public enum Emotes
{
    Wave, Sit, Challenge, Cheer, NoNoNo, ThumbsUp, Point, BlowKiss, Bow, Cower, Cry, Despair, Flex, ComeHere,
    Headbang, Kneel, Laugh, Roar, Shrug, Dance, Relax, Toast, Rest, Hug, Lie, Sing, Stretch, Shout, Talk, Think,
    Yawn, Consider, Pickup,
    NONE,
    // The mod names "no gesture" both ways.
    None = NONE
}
