/*
 * Lets the user pick a card: it reads every reader's card once when built and lists label and
 * serial. OK selects the chosen card's slot and closes with true; with nothing picked, or when the
 * select fails, the dialog stays open.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using RenvoDex.Cards;
using RenvoDex.Data;

namespace RenvoDex.Views;

public class SelectCardsDlg : DialogBase
{
    public SelectCardsDlg(Smartcard sc)
    {
        List<CardSlot> cards = sc.ReadAllCards();
        ListBox list = new() { ItemsSource = cards.Select(c => $"{c.label}  {c.serial}").ToList() };
        Layout("Select a card", new Control[] { list },
            ("OK", () =>
            {
                if (list.SelectedIndex >= 0 && sc.selectSlot(cards[list.SelectedIndex].slotId))
                {
                    Close(true);
                }
            }),
            ("Cancel", () => Close(false)));
    }
}
