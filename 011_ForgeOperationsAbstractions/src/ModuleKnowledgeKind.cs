/*
 * Lists the kinds of module knowledge as fixed integers from 0 to 9, and a default value is Fact.
 */
using System;

namespace Forge.Operations.Abstractions
{
    public enum ModuleKnowledgeKind
    {
        Fact = 0,
        Decision = 1,
        Contract = 2,
        Environment = 3,
        Repository = 4,
        Validation = 5,
        Deployment = 6,
        Risk = 7,
        Interview = 8,
        Requirement = 9
    }
}
