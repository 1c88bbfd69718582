namespace PetCompanion.Core.Chat
{
    /// <summary>Why the previous tool answer was not what was wanted.</summary>
    public enum ProblemKind { General, CantFind, NothingHappened, Error, WrongResult, Confused }

    /// <summary>Which half of the answer is missing when a question is incomplete.</summary>
    public enum PendingQuestion { None, WhichTool, WhatHappened, CompareWith }
}
