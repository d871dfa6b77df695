/*
 * Receives a title and a string through Shell query parameters and shows the string split into
 * chunks of ChunkSize characters. Setting Data rebuilds Parts every time, and Copy puts the whole
 * unsplit string on the clipboard.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Collections.ObjectModel;

namespace Telreria.TechClient.Mobile.ViewModels;

[QueryProperty(nameof(Title), nameof(Title))]
[QueryProperty(nameof(Data), nameof(Data))]
public class StringDetailsViewModel : ViewModelBase
{
    public const int ChunkSize = 5;

    string title = string.Empty;
    ObservableCollection<string> parts = new();
    string data = string.Empty;

    public Command Copy { get; }

    public string Title { get => title; set => SetProperty(ref title, value); }
    public ObservableCollection<string> Parts { get => parts; set => SetProperty(ref parts, value); }
    public string Data { 
        get => data; 
        set { 
            SetProperty(ref data, value); 
            // Example: "abcdefghijkl" gives the parts "abcde", "fghij" and "kl".
            Parts = new ObservableCollection<string>(ChunkParts(Data, ChunkSize)); 
        } 
    }

    /// <summary>
    /// Chunk yields character arrays of the given size, with a shorter last array; an empty string
    /// gives an empty list.
    /// </summary>
    private static List<string> ChunkParts(string str, int size)
    {
        return str
            .Chunk(size)
            .Where(ch => ch != null)
            .Select(ch => new string([.. ch]))
            .ToList();
    }

    public StringDetailsViewModel()
    {
        Copy = new Command(OnCopy);
    }

    async void OnCopy()
    {
        await Clipboard.SetTextAsync(Data);
    }
}
