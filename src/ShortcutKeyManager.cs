/*
 * A process-wide singleton that maps a modifier-and-key combination to an action or command and
 * runs it on KeyDown of the registered elements. Each shortcut is stored in two indexes, one keyed
 * by modifiers and one by key, and a key press runs the shortcuts found in both. Command shortcuts
 * run only when CanExecute(null) returns true. Lookup happens at the moment of the key press, so
 * shortcuts added after a listener still work.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ComicTool
{
    public class ShortcutKeyManager
    {
        public static ShortcutKeyManager Instance { get { return instance; } }

        private static ShortcutKeyManager instance = new ShortcutKeyManager();

        private ShortcutKeyManager()
        {

        }

        List<UIElement> listeners = new List<UIElement>();
        /// <summary>
        /// A shortcut present in both the set for the pressed modifiers and the set for the pressed
        /// key matches exactly: Ctrl+O and Ctrl+S share the Control set, but only Ctrl+O is also in
        /// the O set.
        /// </summary>
        Dictionary<ModifierKeys, HashSet<Shortcut>> modifiersToShortcuts = new Dictionary<ModifierKeys, HashSet<Shortcut>>();
        Dictionary<Key, HashSet<Shortcut>> keysToShortcuts = new Dictionary<Key, HashSet<Shortcut>>();

        public void AddListener(UIElement element)
        {
            this.listeners.Add(element);
            // Each call attaches another handler, so adding the same element twice runs every
            // match twice. Keyboard.Modifiers must equal the registered modifiers exactly, so
            // Ctrl+Shift+O does not trigger Ctrl+O.
            element.KeyDown += (sender, e) =>
                {
                    HashSet<Shortcut> currentModifierShortcut;
                    HashSet<Shortcut> currentKeyShortcut;
                    if (this.modifiersToShortcuts.TryGetValue(Keyboard.Modifiers, out currentModifierShortcut)
                        && this.keysToShortcuts.TryGetValue(e.Key, out currentKeyShortcut))
                    {
                        // The key's set is copied first, because IntersectWith would otherwise
                        // strip shortcuts out of the stored index.
                        var matching = new HashSet<Shortcut>(currentKeyShortcut);

                        matching.IntersectWith(currentModifierShortcut);

                        Utility.ForEach(matching, sc => sc.Execute());
                    }
                };
        }

        public void AddShortcut(ModifierKeys modifiers, Key key, ICommand command)
        {
            AddShortcut(new CommandShortcut() { Command = command, Key = key, Modifiers = modifiers });
        }

        public void AddShortcut(ModifierKeys modifiers, Key key, Action action)
        {
            AddShortcut(new Shortcut() { Action = action, Key = key, Modifiers = modifiers });

        }

        /// <summary>
        /// Every registration creates a new Shortcut object, so registering the same combination
        /// twice keeps both and both run.
        /// </summary>
        private void AddShortcut(Shortcut sc)
        {
            HashSet<Shortcut> shortcuts;
            if (!this.modifiersToShortcuts.TryGetValue(sc.Modifiers, out shortcuts))
            {
                shortcuts = new HashSet<Shortcut>();
                this.modifiersToShortcuts.Add(sc.Modifiers, shortcuts);
            }
            shortcuts.Add(sc);

            shortcuts = null;

            if (!this.keysToShortcuts.TryGetValue(sc.Key, out shortcuts))
            {
                shortcuts = new HashSet<Shortcut>();
                this.keysToShortcuts.Add(sc.Key, shortcuts);
            }
            shortcuts.Add(sc);
        }

        private class Shortcut
        {
            public Key Key { get; set; }

            public ModifierKeys Modifiers { get; set; }

            public Action Action { get; set; }

            public virtual void Execute()
            {
                Action();
            }
        }

        private class CommandShortcut : Shortcut
        {
            public ICommand Command { get; set; }

            public override void Execute()
            {
                // Passing null matches the parameter used for Execute, so the command is checked
                // and run with the same argument.
                if (Command.CanExecute(null))
                {
                    Command.Execute(null);
                }
            }
        }

    }
}
