using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using WindowsInput;
using WindowsInput.Native;

namespace Telreria.TechClient
{
  static class InputSimulatorHelper
  {
    public static VirtualKeyCode last_key = default(VirtualKeyCode); //it doesnt really matter what code this is as long as its not special
    public static int keyboard_delay = 50;
    public static int keyboard_tab_delay = 50;
    public const int keyboard_delay_min = 50;

    public static string KeyMappingFile = Path.Combine(Consts.TelreriaSoftwarePath, "KeyMapping.json");
    public static List<KeyMapping> CustomKeyMapping = null;

    public class KeyMapping
    {
      public VirtualKeyCode keycode { get; set; }
      public string character { get; set; }
      public bool shift { get; set; }
      public bool alt { get; set; }
      public bool altgr { get; set; }
      public bool ctrl { get; set; }
      public bool space { get; set; }
    }

    /// <summary>
    /// A loaded custom mapping replaces the built-in US layout entirely; characters it lacks are
    /// not typed.
    /// </summary>
    public static bool SendTextAsKeyStrokes(this InputSimulator input_sim, string text, MainWindow mainWindow)
    {
      if (CustomKeyMapping == null)
        return SendTextAsKeyStrokes_Coded(input_sim, text, mainWindow);
      else
        return SendTextAsKeyStrokes_Custom(input_sim, text, mainWindow);
    }

    public static bool SendTextAsKeyStrokes_Custom(this InputSimulator input_sim, string text, MainWindow mainWindow)
    {
      foreach (Char ch in text)
      {
        // Checked before every character so focusing this window mid-send stops typing; returning
        // false lets the caller report the abort.
        if (mainWindow.CachedIsActive)
          return false;
        VirtualKeyCode keycode = VirtualKeyCode.SPACE;
        bool shift = false, alt = false, ctrl = false, altgr = false, space = false;
        // Characters with no mapping are skipped without any keystroke.
        if (input_sim.GetCustomKeyMapping(ch.ToString() ?? "", out keycode, out shift, out ctrl, out alt, out altgr, out space))
        {
          if (shift)
            input_sim.ShiftDown();
          if (ctrl)
            input_sim.CtrlDown();
          if (altgr)
            input_sim.AltGrDown();
          if (alt)
            input_sim.AltDown();
          // Modifiers are released in the reverse order they were pressed, so none stays held down
          // after the key.
          input_sim.SendKey(keycode);
          if (alt)
            input_sim.AltUp();
          if (altgr)
            input_sim.AltGrUp();
          if (ctrl)
            input_sim.CtrlUp();
          if (shift)
            input_sim.ShiftUp();
          // The extra space follows a dead-key combination, making it emit its character on its
          // own.
          if (space)
            input_sim.SendKey(VirtualKeyCode.SPACE);
        }
      }
      return true;
    }

    public static bool SendTextAsKeyStrokes_Coded(this InputSimulator input_sim, string text, MainWindow mainWindow)
    {
      foreach (Char ch in text)
      {
        if (mainWindow.CachedIsActive)
          return false;
        // Only the first char of ToUpper/ToLower is kept, so a char whose case mapping expands to
        // several chars is typed as just the first of them.
        char upper_ch = ch.ToString().ToUpper()[0];
        char lower_ch = ch.ToString().ToLower()[0]; ;
        bool valid_key = char.IsLetterOrDigit(lower_ch);
        // Shift is needed only when the char has a case pair and is not already lower case; digits
        // and caseless letters compare equal and go unshifted.
        bool requires_shift = upper_ch != lower_ch && lower_ch != ch;
        if (valid_key)
        {
          if (requires_shift)
          {
            input_sim.Keyboard.KeyDown(VirtualKeyCode.SHIFT);
            KeyBoardDelay();
          }
          // Virtual key codes for A-Z and 0-9 equal their upper-case ASCII values, so the
          // upper-case char doubles as the key code; a letter outside that range gets cast to an
          // unrelated code.
          input_sim.SendKey((VirtualKeyCode)upper_ch);
          if (requires_shift)
          {
            input_sim.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
            KeyBoardDelay();
          }
        }
        else
          input_sim.SendSpecialKey(lower_ch);
      }
      return true;
    }

    private static void SendSpecialKey(this InputSimulator input_sim, char c)
    {
      switch (c)
      {
        case '!'://US keyboard with shift 1
          input_sim.SendShiftKey(VirtualKeyCode.VK_1);
          break;
        case '@'://US keyboard with shift 2
          input_sim.SendShiftKey(VirtualKeyCode.VK_2);
          break;
        case '#'://US keyboard with shift 3
          input_sim.SendShiftKey(VirtualKeyCode.VK_3);
          break;
        case '$'://US keyboard with shift 4
          input_sim.SendShiftKey(VirtualKeyCode.VK_4);
          break;
        case '%'://US keyboard with shift 5
          input_sim.SendShiftKey(VirtualKeyCode.VK_5);
          break;
        case '^'://US keyboard with shift 6
          input_sim.SendShiftKey(VirtualKeyCode.VK_6);
          break;
        case '&'://US keyboard with shift 7
          input_sim.SendShiftKey(VirtualKeyCode.VK_7);
          break;
        case '*'://US keyboard with shift 8
          input_sim.SendShiftKey(VirtualKeyCode.VK_8);
          break;
        case '('://US keyboard with shift 9
          input_sim.SendShiftKey(VirtualKeyCode.VK_9);
          break;
        case ')'://US keyboard with shift 0
          input_sim.SendShiftKey(VirtualKeyCode.VK_0);
          break;
        case '_'://US keyboard with shift/hyphen
          input_sim.SendShiftKey(VirtualKeyCode.OEM_MINUS);
          break;
        case '-'://US keyboard /hyphen
          input_sim.SendKey(VirtualKeyCode.OEM_MINUS);
          break;
        case '+'://US keyboard with shift equal
          input_sim.SendShiftKey(VirtualKeyCode.OEM_PLUS);
          break;
        case '='://US keyboard equal
          input_sim.SendKey(VirtualKeyCode.OEM_PLUS);
          break;
        case '<'://US keyboard with shift comma
          input_sim.SendShiftKey(VirtualKeyCode.OEM_COMMA);
          break;
        case ','://US keyboard comma
          input_sim.SendKey(VirtualKeyCode.OEM_COMMA);
          break;
        case '>'://US keyboard with shift period
          input_sim.SendShiftKey(VirtualKeyCode.OEM_PERIOD);
          break;
        case '.'://US keyboard period
          input_sim.SendKey(VirtualKeyCode.OEM_PERIOD);
          break;
        case '?'://US keyboard with shift forward slash
          input_sim.SendShiftKey(VirtualKeyCode.OEM_2);
          break;
        case '/'://US keyboard forward slash
          input_sim.SendKey(VirtualKeyCode.OEM_2);
          break;
        case ':'://US keyboard with shift semi-colon
          input_sim.SendShiftKey(VirtualKeyCode.OEM_1);
          break;
        case ';'://US keyboard semi-colon
          input_sim.SendKey(VirtualKeyCode.OEM_1);
          break;
        case '"'://US keyboard with shift apostrophe;
          input_sim.SendShiftKey(VirtualKeyCode.OEM_7);
          break;
        case '\''://US keyboard apostrophe;
          input_sim.SendKey(VirtualKeyCode.OEM_7);
          break;
        case '~'://US keyboard with shift backquote
          input_sim.SendShiftKey(VirtualKeyCode.OEM_3);
          break;
        case '`'://US keyboard backquote
          input_sim.SendKey(VirtualKeyCode.OEM_3);
          break;
        case '|'://US keyboard with shift backslash
          input_sim.SendShiftKey(VirtualKeyCode.OEM_5);
          break;
        case '\\'://US keyboard backslash
          input_sim.SendKey(VirtualKeyCode.OEM_5);
          break;
        case '{'://US keyboard with shift openbracket
          input_sim.SendShiftKey(VirtualKeyCode.OEM_4);
          break;
        case '['://US keyboard openbracket
          input_sim.SendKey(VirtualKeyCode.OEM_4);
          break;
        case '}'://US keyboard with shift closebracket
          input_sim.SendShiftKey(VirtualKeyCode.OEM_6);
          break;
        case ']'://US keyboard closebracket
          input_sim.SendKey(VirtualKeyCode.OEM_6);
          break;
      }
    }


    /// <summary>
    /// Pressing the same key twice in a row gets the extra tab delay first, so the target does not
    /// merge the two presses into one.
    /// </summary>
    public static void SendKey(this InputSimulator input_sim, VirtualKeyCode key)
    {
      if (key == last_key)
        KeyBoardTabDelay();
      input_sim.Keyboard.KeyPress(key);
      // last_key is shared static state, so the repeat check also spans separate texts and
      // separate threads.
      last_key = key;
      KeyBoardDelay();
    }

    public static void ShiftDown(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyDown(VirtualKeyCode.SHIFT);
      KeyBoardDelay();
    }

    public static void ShiftUp(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
      KeyBoardDelay();
    }

    public static void CtrlDown(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyDown(VirtualKeyCode.LCONTROL);
      KeyBoardDelay();
    }

    public static void CtrlUp(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyUp(VirtualKeyCode.LCONTROL);
      KeyBoardDelay();
    }

    public static void AltDown(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyDown(VirtualKeyCode.LMENU);
      KeyBoardDelay();
    }

    public static void AltUp(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyUp(VirtualKeyCode.LMENU);
      KeyBoardDelay();
    }
    public static void AltGrDown(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyDown(VirtualKeyCode.RMENU);
      KeyBoardDelay();
    }

    public static void AltGrUp(this InputSimulator input_sim)
    {
      input_sim.Keyboard.KeyUp(VirtualKeyCode.RMENU);
      KeyBoardDelay();
    }

    /// <summary>
    /// Sends KeyPress directly rather than through SendKey, so last_key is not updated and the
    /// repeat delay is skipped for shifted keys.
    /// </summary>
    public static void SendShiftKey(this InputSimulator input_sim, VirtualKeyCode code)
    {
      input_sim.ShiftDown();
      input_sim.Keyboard.KeyPress(code);
      KeyBoardDelay();
      input_sim.ShiftUp();
    }

    public static int GetValidKeyboardDelay(int newDelay = keyboard_delay_min)
    {
      // Zero or negative falls back to the minimum; positive values below the minimum are kept,
      // e.g. 10 stays 10 while 0 becomes 50.
      return (newDelay < 1 ? keyboard_delay_min : newDelay);
    }

    public static int SetKeyboardDelay(int newDelay = keyboard_delay_min)
    {
      keyboard_delay = GetValidKeyboardDelay(newDelay);
      return keyboard_delay;
    }

    public static int SetKeyboardTabDelay(int newDelay = keyboard_delay_min)
    {
      keyboard_tab_delay = GetValidKeyboardDelay(newDelay);
      return keyboard_tab_delay;
    }

    /// <summary>
    /// Blocks the calling thread, so every keystroke on the sender thread costs at least
    /// keyboard_delay ms.
    /// </summary>
    public static void KeyBoardDelay()
    {
      if (keyboard_delay <= 0)
        keyboard_delay = keyboard_delay_min;
      Thread.Sleep(keyboard_delay);
    }
    public static void KeyBoardTabDelay()
    {
      if (keyboard_tab_delay <= 0)
        keyboard_tab_delay = keyboard_delay_min;
      Thread.Sleep(keyboard_tab_delay);
    }

    public static void KeyBoardDelay(this InputSimulator input_sim)
    {
      KeyBoardDelay();
    }

    public static void KeyBoardTabDelay(this InputSimulator input_sim)
    {
      KeyBoardTabDelay();
    }

    static string EscapeSendKeys(string s)
    {
      string specialChars = "{}+^%()[]";
      StringBuilder literalText = new StringBuilder();
      foreach (char ch in s)
      {
        if (specialChars.Contains(ch))
        {
          literalText.Append("{" + ch + "}");
        }
        else
        {
          literalText.Append(ch);
        }
      }
      return literalText.ToString();
    }

    public static void SetCustomKeyMapping(this InputSimulator input_sim, VirtualKeyCode keycode, bool shift, bool ctrl, bool alt, bool altgr, bool space, string character)
    {
      if (CustomKeyMapping == null)
        CustomKeyMapping = new List<KeyMapping>();
      bool entryExists = false;
      foreach (KeyMapping skm in CustomKeyMapping)
      {
        // A match on the same key and modifiers overwrites that entry's character but leaves its
        // space flag unchanged.
        if (skm.keycode == keycode && skm.shift == shift && skm.alt == alt && skm.altgr == altgr && skm.ctrl == ctrl)
        {
          skm.character = character;
          entryExists = true;
          break;
        }
        // A character that is already mapped is left as is, so the first mapping for a character
        // wins and later ones are ignored.
        if (skm.character == character)
        {
          entryExists = true;
          break;
        }
      }
      if (!entryExists)
      {
        CustomKeyMapping.Add(
        new KeyMapping()
        {
          character = character,
          keycode = keycode,
          shift = shift,
          alt = alt,
          altgr = altgr,
          ctrl = ctrl,
          space = space,
        }
        );
      }
    }

    public static bool GetCustomKeyMapping(this InputSimulator input_sim, string character, out VirtualKeyCode keycode, out bool shift, out bool ctrl, out bool alt, out bool altgr, out bool space)
    {
      if (CustomKeyMapping != null)
      {
        foreach (KeyMapping cm in CustomKeyMapping)
        {
          if (cm.character == character)
          {
            keycode = cm.keycode;
            shift = cm.shift;
            alt = cm.alt;
            altgr = cm.altgr;
            ctrl = cm.ctrl;
            space = cm.space;
            return true;
          }
        }
      }
      keycode = VirtualKeyCode.SPACE;
      shift = false;
      ctrl = false;
      alt = false;
      altgr = false;
      space = false;
      return false;
    }

    /// <summary>
    /// Clearing the mapping also deletes the file on disk, so the built-in layout is used again
    /// after the next load.
    /// </summary>
    public static void ResetCustomKeyMappings()
    {
      CustomKeyMapping = null;
      SaveCustomKeyMapping();
    }
    public static void SaveCustomKeyMapping()
    {
      if (CustomKeyMapping != null)
        File.WriteAllText(KeyMappingFile, JSON.SerializePretty(CustomKeyMapping));
      else
      {
        if (File.Exists(KeyMappingFile))
          File.Delete(KeyMappingFile);
      }
    }

    public static void LoadCustomKeyMapping()
    {
      // Reset first, so a missing file leaves the built-in layout active instead of a stale
      // mapping.
      CustomKeyMapping = null;
      if (File.Exists(KeyMappingFile))
        CustomKeyMapping = JSON.Deserialize<List<KeyMapping>>(File.ReadAllText(KeyMappingFile));
    }
  }

}
