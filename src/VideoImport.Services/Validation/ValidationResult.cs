namespace VideoImport.Services.Validation;

/// <summary>Resultado da validação de um arquivo copiado; <c>FailureReason</c> preenchido quando falha.</summary>
public record ValidationResult(bool Success, string? FailureReason);
