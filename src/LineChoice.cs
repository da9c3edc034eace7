namespace Innangard
{
    // A condition on the facts of a line (see LineTopic.When and Facts).
    internal delegate bool LineFact(LineFacts f);

    // The line SettlerLines.Choose picked: its key, its topic, the saga entry it tells of and
    // whose saga that is, and the text filled into it.
    internal struct LineChoice
    {
        internal string Key;
        internal LineTopic Topic;
        internal SagaEntry About;
        internal SettlerSaga AboutSaga;
        internal string Fill;
    }
}
