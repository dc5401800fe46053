/*
 * Forwards animator parameter changes, each given as one "name,value" string, to every Animator in
 * the animators array and logs each change. SwapVisibility flips a GameObject between active and
 * inactive.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Ixvavo
{
    public class AnimatorController : MonoBehaviour
    {
        public Animator[] animators;

        public void SwapVisibility(GameObject obj)
        {
            obj.SetActive(!obj.activeSelf);
        }

        /// <summary>
        /// Expects "name,value", with ',' or ';' as the separator. A string with no separator
        /// throws at parts[1]. The value is parsed with the invariant culture.
        /// </summary>
        public void SetFloat(string parameter = "key,value")
        {
            char[] separators = new char[] { ',', ';' };
            // Both separators split the string, so "a;b,c" yields three parts, and only the first
            // two are used.
            string[] parts = parameter.Split(separators);
            string name = parts[0];
            // For example, "speed,1.5" sets speed to 1.5 whatever the machine's locale, because
            // the invariant culture always reads '.' as the decimal point.
            float value = (float) Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
            Debug.Log(name + " " + value);
            int index = 0;
            // A null array or a null entry throws here, and the animators before it have already
            // been updated.
            while (index < animators.Length)
            {
                animators[index].SetFloat(name, value);
                index++;
            }
        }

        public void SetInt(string parameter = "key,value")
        {
            char[] separators = new char[] { ',', ';' };
            string[] parts = parameter.Split(separators);
            string name = parts[0];
            // Unlike SetFloat, this parses with the current culture. "level;3" sets level to 3,
            // and a non-numeric value throws FormatException.
            int value = Convert.ToInt32(parts[1]);
            Debug.Log(name + " " + value);
            int index = 0;
            while (index < animators.Length)
            {
                animators[index].SetInteger(name, value);
                index++;
            }
        }

        public void SetBool(string parameter = "key,value")
        {
            char[] separators = new char[] { ',', ';' };
            string[] parts = parameter.Split(separators);
            string name = parts[0];
            // Convert.ToBoolean accepts "true" or "false" in any letter case, and "1" or "0"
            // throws FormatException.
            bool value = Convert.ToBoolean(parts[1]);
            Debug.Log(name + " " + value);
            int index = 0;
            while (index < animators.Length)
            {
                animators[index].SetBool(name, value);
                index++;
            }
        }

        public void SetTrigger(string parameter = "key,value")
        {
            char[] separators = new char[] { ',', ';' };
            // Only the name is used, so a bare "Jump" works here, and any text after a separator
            // is ignored.
            string[] parts = parameter.Split(separators);
            string name = parts[0];
            Debug.Log(name);
            int index = 0;
            while (index < animators.Length)
            {
                animators[index].SetTrigger(name);
                index++;
            }
        }
    }
}
