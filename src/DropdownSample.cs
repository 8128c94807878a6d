/*
 * Writes the two dropdowns' selected indices into a text label when a button handler runs.
 */
using UnityEngine;
using TMPro;


public class DropdownSample : MonoBehaviour {
	[SerializeField] private TextMeshProUGUI text;
	
	[SerializeField] private TMP_Dropdown dropdownWithoutPlaceholder;
	[SerializeField] private TMP_Dropdown dropdownWithPlaceholder;
	
	public void OnButtonClick() {
		// Only the placeholder dropdown is checked, and a value of -1 counts as no selection.
		text.text = dropdownWithPlaceholder.value > -1
			? "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value
			: "Error: Please make a selection";
	}
}
