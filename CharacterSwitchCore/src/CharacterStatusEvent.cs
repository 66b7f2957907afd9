namespace CharacterSwitchCore
{
    // GTA V Mod 的 CharacterSwitchCore 目前只需要 C# 5.0 语法。
    // 这里用最简单的 class 和自动属性，避免额外语法糖或运行环境问题。
    public sealed class CharacterStatusEvent
    {
        public CharacterStatusEventKind Kind { get; set; }
        public CharacterStatusSnapshot Previous { get; set; }
        public CharacterStatusSnapshot Current { get; set; }

        /// <summary>
        /// True only for the Died kind; other kinds that leave a character at zero health still
        /// report false here.
        /// </summary>
        public bool IsDeath { get { return Kind == CharacterStatusEventKind.Died; } }
    }
}
