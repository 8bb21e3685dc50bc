namespace MelreVan.Core.Lessons;

/// <summary>Story themes a lesson can have.</summary>
public enum StoryTheme { Space, Environment, Farm, Ocean, City, Energy, Body, History, Rescue, Art, Bees }
