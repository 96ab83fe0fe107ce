namespace NorviRex.App.Services;

/// <summary>Kind of a toast notification.</summary>
public enum ToastKind { Success, Info, Warning, Error }
