using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Text;
using settings;

namespace Daltalia.Localization
{
	/// <summary>
	/// Provides means for localization, like translate strings or file paths.
	/// </summary>
    public sealed class LocalizationImpl : MonoBehaviour, Localization
	{
		public static LocalizationImpl Instance { get { return aux.Singleton<LocalizationImpl>.Instance; } }
		/// <summary>
		/// Folder under Resources from which every TextAsset is parsed as a language file.
		/// </summary>
		private const string PathToLanguages = "Localization";
		/// <summary>
		/// Tokens with no translation in the current language are collected here; nothing reads the
		/// set in the code shown.
		/// </summary>
		readonly HashSet<string> skipWarning = new HashSet<string>();
		
		Dictionary<string, Language> languages;
		Language fallbackLanguage;
		Language _currentLanguage;

        public System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.InvariantCulture;

		/// <summary>
		/// Maps language ids to culture names; an id missing from this table gives the invariant
		/// culture.
		/// </summary>
		Dictionary<string, string> lan2culture = new Dictionary<string, string> {
			{ "Chinese", "zh-CN" },
			{ "English", "en-US" },
			{ "French", "fr-FR" },
			{ "German", "de-DE" },
			{ "Japanese", "ja-JP" },
			{ "Portuguese", "pt-PT" },
			{ "Russian", "ru-RU" },
			{ "Spanish", "es-ES" }
		};

		#region Unity behaviour

		/// <summary>
		/// Init must run first so the language table exists before the saved setting is applied.
		/// </summary>
		void Awake ()
		{
			Init();
			SystemLanguageWasChangedHandler(aux.Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage);
		}
		
        private void SystemLanguageWasChangedHandler(SupportedLanguageEnum language)
        {
            string languageName = language.ToString();
            SetCurrentLanguage(languageName);
        }

		#endregion

		#region Localization implementation

		/// <summary>
		/// Gets the current language.
		/// </summary>
		/// <value>The current language.</value>
		public Language CurrentLanguage { 
			get {
				return _currentLanguage;
			}
			private set {
				// Assigning the same language again neither rebuilds the culture nor raises the
				// change event.
				if (_currentLanguage == value) {
					return;
				}

				_currentLanguage = value;

				if (_currentLanguage != null && lan2culture.ContainsKey(_currentLanguage.id)) {
					try {
						// An unsupported culture name falls back to the invariant culture instead
						// of leaving the previous culture.
						currentCulture = new System.Globalization.CultureInfo(lan2culture[_currentLanguage.id]);
					} catch (Exception ex) {
						Debug.LogException(ex);
                        currentCulture = System.Globalization.CultureInfo.InvariantCulture;
					}
				} else {
					currentCulture = System.Globalization.CultureInfo.InvariantCulture;
				}

				// Subscribers run only after currentCulture has been updated, so they see the new
				// culture.
				if (OnLanguageWasChanged != null) {
						OnLanguageWasChanged();
				}
			}
		}

		/// <summary>
		/// Occurs when current language is changed.
		/// </summary>
		public event Action OnLanguageWasChanged;
		
		/// <summary>
		/// Sets the current language.
		/// </summary>
		/// <param name='id'> Identifier of the language </param>
		public bool SetCurrentLanguage(string id)
		{
			// Returns false both for an unchanged language and for an unknown id; only an actual
			// switch returns true.
			if (CurrentLanguage != null && CurrentLanguage.id == id)
			{
				return false;
			}
			
			Language lan = null;
			// Throws if Init has not run, since languages is still null.
			if (!languages.TryGetValue(id, out lan))
			{
				Debug.LogError(string.Format("Localization has no language \"{0}\"", id));
				return false;
			}
		
			CurrentLanguage = lan;
			
			return true;
		}
		
		/// <summary>
		/// Gets the language.
		/// </summary>
		/// <returns>
		/// The language.
		/// </returns>
		/// <param name='id'>
		/// Identifier.
		/// </param>
		public Language Language(string id)
		{
			Language lan = null;
			if (!languages.TryGetValue(id, out lan))
			{
				Debug.LogError(string.Format("Localization has no language \"{0}\"", id));
				return null;
			}
			
			return lan;
		}

		#endregion

		/// <summary>
		/// Idempotent: the non-null table marks that loading and the settings subscription already
		/// happened.
		/// </summary>
		public void Init ()
		{
			if (languages != null) {
				return;
			}
			languages = new Dictionary<string, Language>();
			SearchLanguages();
			
			aux.Singleton<SettingsService>.Instance.CurrentSettings.OnCurrentLanguageWasChanged += SystemLanguageWasChangedHandler;
		}

		public IEnumerable<string> GetLanguagesList ()
		{
			return languages.Select(lang=> lang.Key).ToList();
		}
		
		/// <summary>
		/// Localize the specified techToken.
		/// </summary>
		/// <param name='techToken'>
		/// Tech token.
		/// </param>
		public string Localize(string techToken)
		{
			// The element id is not used by the lookup, so both overloads resolve the same way.
			return Localize(techToken, string.Empty);
		}
		
		/// <summary>
		/// Localize the specified techToken with widget id.
		/// </summary>
		/// <param name='techToken'>
		/// Tech token.
		/// </param>
		/// <param name='elementId'>
		/// Widget id.
		/// </param>
		public string Localize(string techToken, string elementId)
		{
			// A null or empty token, or no language selected, returns the token unchanged.
			if (string.IsNullOrEmpty(techToken) || CurrentLanguage == null)
			{
				return techToken;
			}
			
			string localizedString;
			
			// 1. Получить перевод из текущей локали
			if (CurrentLanguage.dictionary.TryGetValue(techToken, out localizedString))
			{
				return localizedString;
			}
			
			if (!skipWarning.Contains(techToken))
			{
				skipWarning.Add(techToken);
			}
			
			// 2. Если в текущей локали что-то не переведено, запрашиваем перевод из запасного языка
			if (!string.IsNullOrEmpty(CurrentLanguage.reservLanguage))
			{
				Language reservLang;
				if (languages.TryGetValue(CurrentLanguage.reservLanguage, out reservLang) && reservLang != null && reservLang.dictionary.TryGetValue(techToken, out localizedString))
				{
					return localizedString;
				}
			}
			
			// 3. Если совсем все плохо, то пытаемся найти перевод в языке по умолчанию
			if ( fallbackLanguage != null && fallbackLanguage.dictionary.TryGetValue(techToken, out localizedString))
			{
				return localizedString;
			}
			
			// 4. Печалька - перевода не найдено, возвращаем входящий токен как есть
			return techToken;
		}
		
		/// <summary>
		/// Проверяем наличие перевода в переданной локали
		/// </summary>
		/// <returns> True - если перевод для входящего токена есть, иначе - false</returns>
		/// <param name='techToken'> Токен для перевода </param>
		public bool CanLocalize(string techToken)
		{
			// Throws on a null token, unlike Localize; the English default language is not
			// consulted here, so this can be false while Localize still finds a translation.
			if ( techToken.Length == 0 || CurrentLanguage == null )
			{
				return false;
			}
			
			if ( CurrentLanguage.dictionary.ContainsKey(techToken) )
			{
				return true;
			}

			// 2. Если в текущей локали что-то не переведено, запрашиваем перевод из запасного языка
			if (!string.IsNullOrEmpty(CurrentLanguage.reservLanguage))
			{
				Language reservLang;
				if (languages.TryGetValue(CurrentLanguage.reservLanguage, out reservLang) && reservLang != null && reservLang.dictionary.ContainsKey(techToken))
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Поиск доступных локалей в папке Resources/Localization
		/// Так же выбирает язык по умолчанию
		/// </summary>
		private void SearchLanguages()
		{			
			// Ищем доступные локали в директории PathToLanguages
			var array = Resources.LoadAll(PathToLanguages, typeof(TextAsset));
			// With no files, languages stays empty and every later SetCurrentLanguage fails and
			// logs an error.
			if (array == null || array.Length == 0)
			{
				return;
			}
			
			// UTF8Encoding(false) does not emit a byte-order mark; it only decodes the asset's
			// bytes.
			var encoding = new UTF8Encoding(false);
			
			for (int index = 0; index < array.Length; index ++) {
				
				// A malformed file is logged and skipped, so other languages still load.
				try {
					var asset = (TextAsset)array[index];
					var reader = encoding.GetString(asset.bytes);
					
					var dto = Json.Deserialize<Language>(reader);
					
					// The first file with a given id wins; later duplicates are only reported.
					if (languages.ContainsKey(dto.id))
					{
						Debug.LogWarning("Try add '" + dto.id + "' twice!");
					}
					else 
					{
						languages.Add(dto.id, dto);
					}
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
				} 
			}

			// The default language is whichever loaded file has the id "English"; if none does,
			// the final lookup step is skipped.
			languages.TryGetValue(SupportedLanguageEnum.English.ToString(), out fallbackLanguage);
		}
    }
}
