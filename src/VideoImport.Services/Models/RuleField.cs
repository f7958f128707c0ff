/*
 * Names the item fields a rule can test and the comparison it applies.
 */
namespace VideoImport.Models;

public enum RuleField
{
    FileName,
    Extension,
    SourceFolder,
    Orientation,
    Location,
    City,
    State
}

public enum RuleOperator
{
    Contains,
    StartsWith,
    EndsWith,
    Equals
}
