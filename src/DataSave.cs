/*
 * Collects login form values into parallel key/value arrays and writes them to PlayerPrefs under
 * keys prefixed by the entered id. The Set* methods and the property setters fill the value slot
 * whose key equals a fixed name. SetData then stores each int default only where the stored value
 * reads as 0, and stores every string pair except the password. Login saves the raw id, runs
 * SetData, shows the panel and loads the named scene.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using UnityEngine.SceneManagement;

public class DataSave : MonoBehaviour
{
    public Text id;
    public InputField password;
    public Toggle male;
    public Toggle Female;
    public GameObject panel;
    /// <summary>
    /// Reused by SetData to build each key, and cleared before every key is built.
    /// </summary>
    StringBuilder stringbuilder = new StringBuilder();
    /// <summary>
    /// Parallel to intPrefValues by index; a key without a matching value index is ignored.
    /// </summary>
    [SerializeField] string[] intPrefs;
    [SerializeField] int[] intPrefValues;
    /// <summary>
    /// Parallel to stringprefValues by index; a key without a matching value index is ignored.
    /// </summary>
    [SerializeField] string[] stringprefs;
    [SerializeField] string[] stringprefValues;

    /// <summary>
    /// Overwrites slot 0 of both arrays, so whatever key was there becomes "gender"; the value is
    /// "True" when Female is on, otherwise "False".
    /// </summary>
    public void SetGender()
    {
        if (stringprefs.Length != 0)
            stringprefs[0] = "gender";

        if (stringprefValues.Length != 0)
            stringprefValues[0] = Female.isOn.ToString();
    }

    public void SetNickName()
    {
        string n = "";
        for (int i = 0; i < id.text.Length; i++)
        {
            if (id.text[i] == '@')
                break;
            n += id.text[i];
        }
        for (int i = 0; i < stringprefs.Length; i++)
        {
            if (string.Compare(stringprefs[i], "nickname") == 0)
                if (i < stringprefValues.Length)
                    stringprefValues[i] = n;
        }
    }

    public string NickName
    {
        set
        {
            for (int i = 0; i < stringprefs.Length; i++)
            {
                if (string.Compare(stringprefs[i], "nickname") == 0)
                    if (i < stringprefValues.Length)
                        stringprefValues[i] = value;
            }
        }
    }

    public string PassWord
    {
        set
        {
            for (int i = 0; i < stringprefs.Length; i++)
            {
                if (string.Compare(stringprefs[i], "password") == 0)
                    if (i < stringprefValues.Length)
                        stringprefValues[i] = value;
            }
        }
    }

    public void SetPassword()
    {
        for (int i = 0; i < stringprefs.Length; i++)
        {
            if (string.Compare(stringprefs[i], "password") == 0)
                if (i < stringprefValues.Length)
                    stringprefValues[i] = password.text;
        }
    }

    public string Gender
    {
        set
        {
            for (int i = 0; i < stringprefs.Length; i++)
            {
                if (string.Compare(stringprefs[i], "gender") == 0)
                    if (i < stringprefValues.Length)
                        stringprefValues[i] = value;
            }
        }
    }
    /// <summary>
    /// The raw id is stored under the plain key "id", apart from the id-prefixed keys that SetData
    /// writes.
    /// </summary>
    public void Login(string levelName)
    {
        PlayerPrefs.SetString("id", id.text);
        SetData();
        panel.SetActive(true);
        SceneManager.LoadScene(levelName);
    }

    public void SetData()
    {
        for (int i = 0; i < intPrefs.Length; i++)
        {
            if(i < intPrefValues.Length)
            {               
                stringbuilder.Remove(0, stringbuilder.Length);
                stringbuilder.Append(id.text);
                stringbuilder.Append(intPrefs[i]);
                // GetInt returns 0 for a missing key, so an existing nonzero value is kept, while
                // a stored 0 is replaced by the default.
                if(PlayerPrefs.GetInt(stringbuilder.ToString()) == 0)
                    PlayerPrefs.SetInt(stringbuilder.ToString(), intPrefValues[i]);
            }
        }

        for (int i = 0; i < stringprefs.Length; i++)
        {
            // The password entry is skipped, so it is never written to PlayerPrefs here.
            if (i < stringprefValues.Length && string.Compare(stringprefs[i], "password") != 0)
            {
                stringbuilder.Remove(0, stringbuilder.Length);
                stringbuilder.Append(id.text);
                // Keys concatenate with no separator, so id "a@b" and pref "gender" give
                // "a@bgender".
                stringbuilder.Append(stringprefs[i]);
                PlayerPrefs.SetString(stringbuilder.ToString(), stringprefValues[i]);
            }
        }
    }

}
