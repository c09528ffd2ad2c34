-- The Arabic UI strings.
return {
  language = "العربية",
  settings = "الإعدادات",
  language_menu = "اللغة",
}
