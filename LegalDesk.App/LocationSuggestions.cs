/*
 * Supplies a fixed, bundled lookup of Indian states and union territories to a few of their cities
 * for location suggestions. The map is built once when the class is first used. States lists its
 * keys and ForState looks up one entry, so both read the same table.
 */
namespace LegalDesk.App;
using System.Linq;
/// <summary>Bundled India state/city suggestions.</summary>
public static class LocationSuggestions {
  /// <summary>
  /// The keys sit in a SortedDictionary with an OrdinalIgnoreCase comparer. Iteration therefore
  /// comes out in alphabetical key order, and lookups ignore letter case.
  /// </summary>
  public static readonly System.Collections.Generic.IReadOnlyDictionary<string,string[]> Cities=
    new System.Collections.Generic.SortedDictionary<string,string[]>(System.StringComparer.OrdinalIgnoreCase){
      ["Andaman and Nicobar Islands"]=new[]{"Sri Vijaya Puram"},["Andhra Pradesh"]=new[]{"Amaravati","Vijayawada","Visakhapatnam","Tirupati"},
      ["Arunachal Pradesh"]=new[]{"Itanagar"},["Assam"]=new[]{"Dispur","Guwahati","Dibrugarh"},["Bihar"]=new[]{"Patna","Gaya","Bhagalpur"},
      ["Chandigarh"]=new[]{"Chandigarh"},["Chhattisgarh"]=new[]{"Raipur","Bilaspur","Durg"},["Dadra and Nagar Haveli and Daman and Diu"]=new[]{"Daman","Silvassa","Diu"},
      ["Delhi"]=new[]{"Delhi","New Delhi"},["Goa"]=new[]{"Panaji","Margao","Vasco da Gama"},
      ["Gujarat"]=new[]{"Ahmedabad","Gandhinagar","Surat","Vadodara","Rajkot"},["Haryana"]=new[]{"Gurugram","Faridabad","Panipat","Hisar"},
      ["Himachal Pradesh"]=new[]{"Shimla","Dharamshala","Mandi"},["Jammu and Kashmir"]=new[]{"Srinagar","Jammu"},["Jharkhand"]=new[]{"Ranchi","Jamshedpur","Dhanbad"},
      ["Karnataka"]=new[]{"Bengaluru","Mysuru","Mangaluru","Hubballi"},["Kerala"]=new[]{"Thiruvananthapuram","Kochi","Kozhikode"},["Ladakh"]=new[]{"Leh","Kargil"},
      ["Lakshadweep"]=new[]{"Kavaratti"},["Madhya Pradesh"]=new[]{"Bhopal","Indore","Jabalpur","Gwalior"},
      ["Maharashtra"]=new[]{"Mumbai","Pune","Nagpur","Nashik","Chhatrapati Sambhajinagar"},["Manipur"]=new[]{"Imphal"},["Meghalaya"]=new[]{"Shillong","Tura"},
      ["Mizoram"]=new[]{"Aizawl"},["Nagaland"]=new[]{"Kohima","Dimapur"},["Odisha"]=new[]{"Bhubaneswar","Cuttack","Rourkela"},
      ["Puducherry"]=new[]{"Puducherry","Karaikal","Mahe","Yanam"},["Punjab"]=new[]{"Amritsar","Ludhiana","Jalandhar","Patiala","Mohali"},
      ["Rajasthan"]=new[]{"Jaipur","Jodhpur","Udaipur","Kota","Ajmer"},["Sikkim"]=new[]{"Gangtok"},["Tamil Nadu"]=new[]{"Chennai","Coimbatore","Madurai","Tiruchirappalli"},
      ["Telangana"]=new[]{"Hyderabad","Warangal","Karimnagar"},["Tripura"]=new[]{"Agartala"},
      ["Uttar Pradesh"]=new[]{"Lucknow","Kanpur","Agra","Varanasi","Prayagraj","Noida","Ghaziabad","Meerut","Gorakhpur","Ayodhya","Bareilly","Aligarh","Jhansi","Mathura"},
      ["Uttarakhand"]=new[]{"Dehradun","Haridwar","Haldwani","Nainital"},["West Bengal"]=new[]{"Kolkata","Howrah","Siliguri","Durgapur"}};
  /// <summary>
  /// A new array is built from the keys on every access. It follows the dictionary's sorted order,
  /// so "Andaman and Nicobar Islands" comes first and "West Bengal" last.
  /// </summary>
  public static string[] States=>Cities.Keys.ToArray();
  /// <summary>
  /// The state must be non-null because Trim is called on it. Trimming and the case-insensitive
  /// comparer make " goa " match "Goa" and return Panaji, Margao and Vasco da Gama. An unknown name
  /// returns an empty array instead of null.
  /// </summary>
  public static string[] ForState(string state)=>Cities.TryGetValue(state.Trim(),out var cities)?cities:System.Array.Empty<string>();
}
