/*
 * The option list of a trigger type picker, filled one option at a time by
 * Take1Game.AddSelectorOption in the order of the calls.
 */
using System.Collections.Generic;

namespace Selvador.UI
{
    public struct TriggerTypePickerDefinition
    {
        public List<TriggerEditor.SelectorOption> options;
    }
}
