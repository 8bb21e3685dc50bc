namespace MelreVan.Services;

/// <summary>تعريف الشارة</summary>
public sealed record BadgeDef(string Id, string Icon, string Title, string How, string ColorKey);
