using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoImport.Services.Connect.Lifecycle;

/// <summary>
/// Pure close and auto-start decisions for the receiver: given a subset of signals,
/// return quit|ask|keep-running. No I/O.
/// </summary>
public static class ConnectLifecyclePolicy
{
    public const int DefaultPort = 50200;

    /// <summary>
    /// transfer in progress => prompt;
    /// close-to-tray preference unset => hide to tray while the receiver is active, otherwise exit;
    /// preference true => hide to tray; preference false => exit.
    /// </summary>
    public static CloseAction DecideClose(
        bool? closeToTrayPreference,
        bool receiverActive,
        bool transferInProgress)
    {
        // An active transfer always prompts, whatever the tray preference.
        if (transferInProgress)
            return CloseAction.PromptActiveTransfer;

        // An unset preference falls back to receiverActive: unset while active hides to tray,
        // unset while inactive exits.
        if (!closeToTrayPreference.GetValueOrDefault(receiverActive))
            return CloseAction.Exit;

        return CloseAction.HideToTray;
    }

    /// <summary>
    /// <list type="bullet">
    /// <item>No paired device => skipped.</item>
    /// <item>auto_start disabled by the user => remain stopped.</item>
    /// <item>No last interface recorded, or last interface missing => do NOT bind automatically and surface a clear status.</item>
    /// <item>Otherwise (a paired device + last interface still available) => start automatically.</item>
    /// </list>
    /// </summary>
    public static AutoStartDecision DecideAutoStart(
        bool? autoStartPreference,
        bool hasPairedDevice,
        string lastInterfaceId,
        int? lastPort,
        IEnumerable<string> availableInterfaceIds)
    {
        // The port is resolved before any early return so every decision carries one. Null, zero,
        // negative or above 65535 gives DefaultPort, e.g. 70000 yields 50200.
        var port = lastPort is > 0 and <= 65535 ? lastPort.Value : DefaultPort;

        if (!hasPairedDevice)
            return new AutoStartDecision(AutoStartOutcome.SkippedNoPairedDevice, null, port,
                "Nenhum dispositivo pareado.");

        // Only an explicit false skips; an unset preference counts as enabled.
        if (autoStartPreference == false)
            return new AutoStartDecision(AutoStartOutcome.SkippedDisabled, null, port,
                "Início automático desativado.");

        // A whitespace-only id counts as not recorded.
        if (string.IsNullOrWhiteSpace(lastInterfaceId))
            return new AutoStartDecision(
                AutoStartOutcome.InterfaceMissing,
                null,
                port,
                "Nenhuma interface de rede foi gravada na última ativação. Ative o receptor manualmente.");

        var available = availableInterfaceIds.ToList();
        // Ids are matched ignoring case, so "ETH0" matches "eth0".
        if (!available.Contains(lastInterfaceId, StringComparer.OrdinalIgnoreCase))
            return new AutoStartDecision(
                AutoStartOutcome.InterfaceMissing,
                null,
                port,
                $"A interface de rede usada anteriormente ({lastInterfaceId}) não está disponível. "
                + "O receptor permanece parado; escolha a interface manualmente.");

        return new AutoStartDecision(
            AutoStartOutcome.Start,
            lastInterfaceId,
            port,
            "Iniciado automaticamente.");
    }
}
