// TEMPORARY
namespace Windows.UI.Input.Inking { public sealed class PenAndInkSettings { public static PenAndInkSettings GetDefault() => new(); public bool IsHandwritingDirectlyIntoTextFieldEnabled => false; } }
