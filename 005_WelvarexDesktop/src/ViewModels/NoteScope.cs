/*
 * Which notes a list shows: all, favourites, recent, archived, trashed or one folder. All is zero
 * and so the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AngleSharp.Html.Parser;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

public enum NoteScope
{
    All,
    Favorites,
    Recent,
    Archived,
    Trash,
    Folder,
}
