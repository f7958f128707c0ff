using VideoImport.Models;

namespace VideoImport.ViewModels;

/// <summary>Uma opção do filtro de data: o modo e o texto mostrado na tela.</summary>
public sealed record DateFilterModeOption(DateFilterMode Mode, string Label);
