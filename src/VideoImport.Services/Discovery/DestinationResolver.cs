using System.IO;
using VideoImport.Models;

namespace VideoImport.Services.Discovery;

/// <summary>
/// Entrada do resolvedor de destino: metadados do item a copiar (nome, pasta de origem,
/// data, orientação, local).
/// </summary>
public record DestinationResolutionInput
{
    /// <summary>Nome do arquivo (última parte da origem; no MTP, o item atual).</summary>
    public required string FileName { get; init; }

    /// <summary>Pasta de origem — relativa à raiz do armazenamento ou do dispositivo (sem nome do arquivo).</summary>
    public required string SourceFolderPath { get; init; }

    /// <summary>Data de gravação do arquivo no dispositivo; <c>null</c> quando o dispositivo não a expõe.</summary>
    public required DateTime? FileDate { get; init; }

    /// <summary>Orientação do vídeo; usada nas regras e na subpasta de orientação.</summary>
    public VideoOrientation Orientation { get; init; } = VideoOrientation.Unknown;

    /// <summary>Local textual do item; <c>null</c> quando desconhecido.</summary>
    public PlaceInfo? Place { get; init; }

    /// <summary>A entrada de um arquivo encontrado, com a orientação e o local que ele tem agora.</summary>
    public static DestinationResolutionInput From(TransferItem item) => new()
    {
        FileName = item.Name,
        SourceFolderPath = item.SourceFolderPath,
        FileDate = item.FileDate,
        Orientation = item.Orientation,
        Place = item.Place,
    };
}

/// <summary>
/// Resultado da resolução do destino de um item: caminho final, rótulo da categoria
/// e marcadores de aviso para o log e para o card do lote.
/// </summary>
public record DestinationResolution
{
    /// <summary>Caminho completo do arquivo (com o nome, já tagueado) no disco de destino.</summary>
    public required string FinalPath { get; init; }

    /// <summary>
    /// Rótulo da categoria para o log/card: <c>nome (motivo)</c> — motivo é a regra que casou,
    /// «categoria padrão» ou «definida manualmente»; «(sem categoria)» quando não há categoria resolvida.
    /// </summary>
    public required string CategoryDisplay { get; init; }

    /// <summary><c>true</c> quando <c>{Data}</c> usou a data de importação como reserva.</summary>
    public required bool UsedFallbackDate { get; init; }

    /// <summary><c>true</c> quando o caminho saía da raiz de destino e foi reduzido à própria raiz.</summary>
    public required bool PathWasClamped { get; init; }
}

/// <summary>
/// Resolve o destino final de um arquivo: aplica as regras de destino, monta o caminho
/// na estrutura de pastas, formata a data e sanitiza cada segmento.
/// </summary>
public class DestinationResolver
{
    /// <summary>Tokens de orientação na estrutura (sem e com acento).</summary>
    private static readonly string[] OrientationTokens = ["{Orientacao}", "{Orientação}"];

    /// <summary>
    /// Monta o caminho final do item: categoria (forçada ou pelas regras), data, subpasta da
    /// orientação sobre a estrutura vigente (<see cref="EffectiveStructure"/>) e os textos de
    /// local, combinados com segurança dentro da raiz de destino.
    /// </summary>
    public DestinationResolution Resolve(DestinationResolutionInput input, DeviceProfile profile,
        IReadOnlyList<Category> categories, DateTime importTime, string? forcedCategoryId = null)
    {
        Category? category;
        string? categoryReason;
        if (forcedCategoryId != null)
        {
            // «Mover para categoria»: a categoria é definida manualmente — precede as regras.
            category = categories.FirstOrDefault(c => c.Id == forcedCategoryId);
            categoryReason = "definida manualmente";
        }
        else
        {
            (category, categoryReason) = ResolveCategory(input, profile, categories);
        }
        var (dateText, usedFallback) = ResolveDate(input, profile, importTime);

        var categoryDisplay = category == null ? "(sem categoria)"
            : categoryReason == null ? category.Name + " (categoria padrão)"
            : category.Name + " (" + categoryReason + ")";

        // Sob uma regra que casou no modo Override, a subpasta da orientação é omitida.
        var suppressOrientation = forcedCategoryId == null && categoryReason != null
            && profile.OrientationRuleMode == OrientationRuleMode.Override;
        var orientationText = profile.SeparateByOrientation && !suppressOrientation
            ? OrientationSubfolder(input.Orientation, profile)
            : "";

        var resolvedStructure = ResolveStructure(EffectiveStructure(profile), dateText, category,
            orientationText, LocationTexts(input.Place, profile));

        var folder = CombineSafely(profile.DestinationRoot, resolvedStructure, out var clamped);
        var finalPath = Path.Combine(folder, TaggedFileName(input.FileName, input.Orientation, profile));
        return new DestinationResolution
        {
            FinalPath = finalPath,
            CategoryDisplay = categoryDisplay,
            UsedFallbackDate = usedFallback,
            PathWasClamped = clamped
        };
    }

    /// <summary>
    /// A estrutura que continuará vigente: com <see cref="DeviceProfile.SeparateByOrientation"/>
    /// e sem token de orientação na estrutura, acrescenta <c>{Orientacao}</c> ao fim.
    /// </summary>
    public static string EffectiveStructure(DeviceProfile profile)
    {
        var template = profile.DestinationStructure ?? "";
        if (!profile.SeparateByOrientation)
            return template;

        if (OrientationTokens.Any(t => template.Contains(t, StringComparison.OrdinalIgnoreCase)))
            return template;

        if (!string.IsNullOrWhiteSpace(template))
            return template.TrimEnd('\\', '/') + "\\" + OrientationTokens[0];

        return OrientationTokens[0];
    }

    /// <summary>Subpasta da orientação: valor do perfil ou o padrão («Retrato»/«Paisagem»).</summary>
    private static string OrientationSubfolder(VideoOrientation orientation, DeviceProfile profile)
    {
        // Valores em branco caem no padrão.
        return orientation switch
        {
            VideoOrientation.Portrait => string.IsNullOrWhiteSpace(profile.PortraitSubfolder)
                ? "Retrato"
                : profile.PortraitSubfolder,
            VideoOrientation.Landscape => string.IsNullOrWhiteSpace(profile.LandscapeSubfolder)
                ? "Paisagem"
                : profile.LandscapeSubfolder,
            _ => ""
        };
    }

    /// <summary>
    /// Nome de arquivo com a tag opcional de orientação antes da extensão
    /// (ex.: <c>VID01_V.mp4</c>). Sem tag, sem orientação conhecida ou com o nome já
    /// terminado na tag, devolve o nome original.
    /// </summary>
    public static string TaggedFileName(string fileName, VideoOrientation orientation, DeviceProfile profile)
    {
        if (!profile.TagFileNameWithOrientation)
            return fileName;

        var tag = orientation switch
        {
            VideoOrientation.Portrait => profile.PortraitFileNameTag,
            VideoOrientation.Landscape => profile.LandscapeFileNameTag,
            _ => ""
        };
        tag = SanitizeSegment(tag ?? "");
        if (tag.Length == 0)
            return fileName;

        var fileBase = Path.GetFileNameWithoutExtension(fileName);
        if (fileBase.EndsWith(tag, StringComparison.OrdinalIgnoreCase))
            return fileName;

        return fileBase + tag + Path.GetExtension(fileName);
    }

    /// <summary>
    /// Primeira regra ativa que casa (as de orientação antes das demais) e cuja categoria existe;
    /// sem nenhuma, a categoria padrão do perfil com motivo <c>null</c>.
    /// </summary>
    private static (Category? Category, string? Reason) ResolveCategory(DestinationResolutionInput input,
        DeviceProfile profile, IReadOnlyList<Category> categories)
    {
        var rules = profile.DestinationRules
            .Where(r => r.Enabled)
            .OrderBy(r => r.Field == RuleField.Orientation ? 0 : 1);
        foreach (var rule in rules)
        {
            if (!Matches(rule, input))
                continue;

            var category = categories.FirstOrDefault(c => c.Id == rule.CategoryId);
            if (category != null)
                return (category, DescribeRule(rule));
        }

        return (categories.FirstOrDefault(c => c.Id == profile.DefaultCategoryId), null);
    }

    /// <summary>Compara o campo da regra com o item, sem diferenciar maiúsculas; regra sem valor nunca casa.</summary>
    private static bool Matches(DestinationRule rule, DestinationResolutionInput input)
    {
        if (string.IsNullOrEmpty(rule.Value))
            return false;

        var fieldValue = rule.Field switch
        {
            RuleField.FileName => input.FileName,
            RuleField.Extension => Path.GetExtension(input.FileName),
            RuleField.SourceFolder => input.SourceFolderPath,
            RuleField.Orientation => input.Orientation == VideoOrientation.Unknown
                ? ""
                : VideoOrientationText.ToDisplay(input.Orientation),
            RuleField.Location => input.Place?.Local ?? "",
            RuleField.City => input.Place?.City ?? "",
            RuleField.State => input.Place?.StateText ?? "",
            _ => ""
        };

        return rule.Operator switch
        {
            RuleOperator.Contains => fieldValue.Contains(rule.Value, StringComparison.OrdinalIgnoreCase),
            RuleOperator.StartsWith => fieldValue.StartsWith(rule.Value, StringComparison.OrdinalIgnoreCase),
            RuleOperator.EndsWith => fieldValue.EndsWith(rule.Value, StringComparison.OrdinalIgnoreCase),
            RuleOperator.Equals => string.Equals(fieldValue, rule.Value, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>Descrição legível da regra para o log/card: <c>regra: campo operador "valor"</c>.</summary>
    public static string DescribeRule(DestinationRule rule)
    {
        var field = rule.Field switch
        {
            RuleField.FileName => "Nome do arquivo",
            RuleField.Extension => "Extensão",
            RuleField.SourceFolder => "Pasta de origem",
            RuleField.Orientation => "Orientação",
            RuleField.Location => "Local",
            RuleField.City => "Cidade",
            RuleField.State => "Estado",
            _ => rule.Field.ToString()
        };
        var op = rule.Operator switch
        {
            RuleOperator.Contains => "contém",
            RuleOperator.StartsWith => "começa com",
            RuleOperator.EndsWith => "termina com",
            RuleOperator.Equals => "é igual a",
            _ => rule.Operator.ToString()
        };

        return $"regra: {field} {op} \"{rule.Value}\"";
    }

    /// <summary>
    /// Texto do token <c>{Data}</c>: a data do arquivo quando a fonte é a data do arquivo e ela
    /// existe; senão a data de importação (marcada como reserva quando a fonte era o arquivo).
    /// Formato inválido cai em <c>yyyy-MM-dd</c>.
    /// </summary>
    private static (string Text, bool UsedFallback) ResolveDate(DestinationResolutionInput input,
        DeviceProfile profile, DateTime importTime)
    {
        DateTime date;
        var usedFallback = false;
        if (profile.DateSource == DateSource.FileDate && input.FileDate.HasValue)
        {
            date = input.FileDate.Value;
        }
        else
        {
            date = importTime;
            usedFallback = profile.DateSource == DateSource.FileDate;
        }

        var format = string.IsNullOrWhiteSpace(profile.DateFormat) ? "yyyy-MM-dd" : profile.DateFormat;
        try
        {
            return (date.ToString(format), usedFallback);
        }
        catch (FormatException)
        {
            return (date.ToString("yyyy-MM-dd"), usedFallback);
        }
    }

    /// <summary>Textos de local, cidade e estado prontos para os tokens: sanitizados; vazios caem no texto fixo.</summary>
    private static (string Local, string City, string State) LocationTexts(PlaceInfo? place, DeviceProfile profile)
    {
        var fallback = SanitizeSegment(profile.UnknownLocationText ?? "");
        return (Text(place?.Local), Text(place?.City), Text(place?.StateText));

        string Text(string? value) => string.IsNullOrWhiteSpace(value) ? fallback : SanitizeSegment(value);
    }

    /// <summary>
    /// Substitui os tokens <c>{Data}</c>, <c>{Categoria}</c>, <c>{Local}</c>, <c>{Cidade}</c>,
    /// <c>{Estado}</c> e os de orientação na estrutura e quebra o resultado em segmentos
    /// pelos separadores <c>\</c> ou <c>/</c>, descartando vazios e <c>.</c>/<c>..</c>;
    /// cada segmento entra sanitizado.
    /// </summary>
    private static string ResolveStructure(string template, string dateText,
        Category? category, string orientationText, (string Local, string City, string State) location)
    {
        if (string.IsNullOrWhiteSpace(template))
            return "";

        var categoryText = category?.Subfolder ?? "";

        var resolved = template
            .Replace("{Data}", dateText, StringComparison.OrdinalIgnoreCase)
            .Replace("{Categoria}", categoryText, StringComparison.OrdinalIgnoreCase)
            .Replace("{Local}", location.Local, StringComparison.OrdinalIgnoreCase)
            .Replace("{Cidade}", location.City, StringComparison.OrdinalIgnoreCase)
            .Replace("{Estado}", location.State, StringComparison.OrdinalIgnoreCase);

        foreach (var token in OrientationTokens)
            resolved = resolved.Replace(token, orientationText, StringComparison.OrdinalIgnoreCase);

        var segments = resolved.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(SanitizeSegment)
            .Where(s => s.Length > 0 && s != "." && s != "..");

        return string.Join(Path.DirectorySeparatorChar, segments);
    }

    /// <summary>Apara o segmento e troca cada caractere inválido em nome de arquivo por <c>_</c>.</summary>
    private static string SanitizeSegment(string segment)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(segment.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Combina a raiz com a subpasta e garante que o resultado fique dentro da raiz;
    /// se sair dela, devolve a própria raiz e marca <paramref name="clamped"/>.
    /// </summary>
    private static string CombineSafely(string root, string subfolder, out bool clamped)
    {
        clamped = false;
        var combined = string.IsNullOrEmpty(subfolder) ? root : Path.Combine(root, subfolder);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(combined);

        if (fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return fullPath;

        clamped = true;
        return fullRoot;
    }
}
