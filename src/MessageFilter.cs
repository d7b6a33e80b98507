/// <summary>
/// Delegate type that takes a ZalbevanMessageBase and returns a bool.
/// </summary>
internal delegate bool MessageFilter(Zalbevan.Service.ZalbevanMessageBase message);
