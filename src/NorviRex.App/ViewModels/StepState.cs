using System.Windows;

namespace NorviRex.App.ViewModels;

/// <summary>State of a step.</summary>
public enum StepState { Upcoming, Current, Done }
