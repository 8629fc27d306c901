namespace WeltaVio.App.Client.Services;

/// <summary>Why a date divider stands before a message.</summary>
public enum DateDividerReason
{
    NewChat,
    DateChange,
    TimeGap,
}
