using System;

namespace VideoImport.Models;

public class DestinationRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public bool Enabled { get; set; } = true;

    public RuleField Field { get; set; }

    public RuleOperator Operator { get; set; }

    public string Value { get; set; } = "";

    /// <summary>Referência ao id da Categoria. Nunca guarda o nome, para o rename não quebrar regras.</summary>
    public string CategoryId { get; set; } = "";

    /// <summary>
    /// The copy keeps the same Id. All members are value types or strings, so a shallow copy is
    /// complete.
    /// </summary>
    public DestinationRule Clone() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Field = Field,
        Operator = Operator,
        Value = Value,
        CategoryId = CategoryId
    };
}
