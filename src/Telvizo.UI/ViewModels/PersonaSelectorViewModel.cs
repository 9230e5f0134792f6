/*
 * Loads personas into a popup and reports the user's pick. Show opens the popup and starts the
 * load. SelectPersona stores the choice, raises PersonaSelected (the choice may be null) and
 * closes the popup. Cancel and Hide only close it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Models;
using Telvizo.Services.Personas;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// Manages the persona selector popup panel.
/// </summary>
public partial class PersonaSelectorViewModel : ObservableObject
{
    private readonly PersonaService _personaService;

    [ObservableProperty]
    private ObservableCollection<Persona> _personas = [];

    [ObservableProperty]
    private Persona? _selectedPersona;

    [ObservableProperty]
    private bool _isVisible;

    public event Action<Persona?>? PersonaSelected;

    public PersonaSelectorViewModel(PersonaService personaService)
    {
        _personaService = personaService;
    }

    [RelayCommand]
    public async Task LoadPersonasAsync()
    {
        var personas = await _personaService.GetAllPersonasAsync();
        // Clearing and refilling keeps the same collection instance bound to the view, instead of
        // replacing the Personas property.
        Personas.Clear();
        foreach (var p in personas)
            Personas.Add(p);
    }

    [RelayCommand]
    private void SelectPersona(Persona? persona)
    {
        SelectedPersona = persona;
        PersonaSelected?.Invoke(persona);
        IsVisible = false;
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
    }

    public void Show()
    {
        IsVisible = true;
        // Execute does not await the load, so the popup appears before the list is filled.
        LoadPersonasCommand.Execute(null);
    }

    public void Hide() => IsVisible = false;
}
