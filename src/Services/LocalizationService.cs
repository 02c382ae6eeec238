/*
 * Supplies user-interface text in Arabic or English from one fixed table and makes WPF bindings
 * re-read it when the language switches. A single shared instance holds the current language code.
 * The string indexer looks a key up in the static table and takes the Arabic or English half
 * according to that code. Get builds on the indexer and fills {0}-style placeholders by composite
 * formatting. SetLanguage is the only way the code changes, and until it is called every lookup
 * answers in Arabic with right-to-left flow.
 */
using System.ComponentModel;
using System.Windows;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Lightweight runtime localization service supporting Arabic (primary) and English.
/// Raises PropertyChanged when language changes so UI bindings can refresh.
/// </summary>
public class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Maps each text key to an Arabic/English pair; keys are matched with the default ordinal,
    /// case-sensitive comparer, so "btnsfc" would not find "BtnSfc". The initializer assigns
    /// through the dictionary indexer rather than calling Add, so a key listed twice does not
    /// throw: the later pair replaces the earlier one. For example, the second ActivationConnecting
    /// entry wins, and English lookups return "Connecting to server...". Entries such as
    /// OperationCompleted or CleanTempResult carry {0}/{1} placeholders and are meant to be read
    /// through Get with matching arguments.
    /// </summary>
    private static readonly Dictionary<string, (string Ar, string En)> Texts = new()
    {
        ["AppTitle"] = ("LUDEEP", "LUDEEP"),
        ["StatusReady"] = ("جاهز", "Ready"),
        ["StatusRunning"] = ("جارٍ التنفيذ...", "Running..."),
        ["StatusCompleted"] = ("اكتمل", "Completed"),
        ["StatusFailed"] = ("فشل", "Failed"),
        ["StatusCancelled"] = ("تم الإلغاء", "Cancelled"),

        ["BtnRunAll"] = ("تشغيل الكل", "Run All"),
        ["BtnSfc"] = ("فحص SFC", "SFC Scan"),
        ["BtnDismCheck"] = ("DISM - فحص الحالة", "DISM CheckHealth"),
        ["BtnDismScan"] = ("DISM - فحص الأخطاء", "DISM ScanHealth"),
        ["BtnDismRestore"] = ("DISM - إصلاح النظام", "DISM RestoreHealth"),
        ["BtnCleanTemp"] = ("تنظيف Temp", "Clean Temp"),
        ["BtnCleanWinTemp"] = ("تنظيف Windows Temp", "Clean Windows Temp"),
        ["BtnCleanPrefetch"] = ("تنظيف Prefetch", "Clean Prefetch"),
        ["BtnFlushDns"] = ("تفريغ DNS", "Flush DNS"),
        ["BtnDiskCleanup"] = ("تنظيف القرص", "Disk Cleanup"),
        ["BtnOptimizeDrives"] = ("تحسين الأقراص", "Optimize Drives"),
        ["BtnCleanWer"] = ("تنظيف تقارير أخطاء ويندوز", "Clean Windows Error Reporting"),
        ["BtnCleanCrashDumps"] = ("تنظيف ملفات تعطل النظام", "Clean Crash Dumps"),
        ["BtnCleanThumbnailCache"] = ("تنظيف ذاكرة الصور المصغّرة", "Clean Thumbnail Cache"),
        ["BtnCleanDeliveryOptimization"] = ("تنظيف ذاكرة تحسين التسليم", "Clean Delivery Optimization Cache"),

        ["OpDesc_SFC"] = ("يفحص ملفات نظام ويندوز المهمة بحثاً عن أي مشاكل أو تلف. يمكنه إصلاح بعض الملفات التالفة تلقائياً. مفيد عند حدوث أخطاء غير متوقعة في النظام.",
                          "Scans important Windows system files for problems or corruption. It can automatically repair some damaged system files. Useful when Windows behaves unexpectedly or shows system errors."),
        ["OpDesc_DISM_CHECK"] = ("يتحقق بسرعة من وجود مشاكل معروفة في نسخة نظام ويندوز. هذا فحص أساسي فقط ولا يقوم بإصلاح أي شيء. مفيد كخطوة أولى سريعة قبل الإصلاح الأعمق.",
                                  "Quickly checks whether the Windows system image has known problems. This is a basic health check and does not repair anything. Useful as a quick first check before deeper DISM repairs."),
        ["OpDesc_DISM_SCAN"] = ("يقوم بفحص أعمق لنسخة نظام ويندوز. يبحث عن أي تلف قد يؤثر على النظام. هذا الفحص يكتشف المشاكل فقط دون إصلاحها.",
                                 "Performs a deeper scan of the Windows system image. It looks for corruption that may affect Windows. This scan checks for problems but does not repair them."),
        ["OpDesc_DISM_RESTORE"] = ("يفحص نسخة نظام ويندوز ويحاول إصلاح المشاكل المكتشفة. يساعد في حل تلف مكوّنات ويندوز. قد تستغرق العملية بعض الوقت حسب الجهاز.",
                                    "Scans the Windows system image and attempts to repair detected problems. It can help fix Windows component corruption. The process may take some time depending on the system."),
        ["OpDesc_CLEAN_TEMP"] = ("يزيل الملفات المؤقتة التي تنشئها البرامج وويندوز. يساعد في تحرير مساحة التخزين وإزالة الملفات غير الضرورية. يتم تنظيف الملفات المؤقتة الآمنة فقط تلقائياً.",
                                  "Removes temporary files created by applications and Windows. This can free up storage space and remove unnecessary files. Safe temporary files will be cleaned automatically."),
        ["OpDesc_CLEAN_WIN_TEMP"] = ("ينظّف الملفات المؤقتة التي يخزّنها ويندوز. يزيل بيانات مؤقتة غير ضرورية ويحرر بعض مساحة القرص. سيقوم ويندوز بإنشاء الملفات المطلوبة مجدداً عند الحاجة.",
                                      "Cleans temporary files stored by Windows. This can remove unnecessary temporary data and free some disk space. Windows will recreate required temporary files when needed."),
        ["OpDesc_CLEAN_PREFETCH"] = ("يزيل ملفات Prefetch القديمة التي تُستخدم لتسريع فتح البرامج. يقوم ويندوز بإنشاء بيانات جديدة تلقائياً عند الحاجة. مفيد لتنظيف بيانات بدء التشغيل المخزّنة القديمة.",
                                      "Removes old Windows Prefetch files used to speed up application startup. Windows automatically creates new Prefetch data when needed. Useful for cleaning old cached startup information."),
        ["OpDesc_FLUSH_DNS"] = ("يمسح معلومات DNS المحفوظة على جهازك. يساعد في حل بعض مشاكل الاتصال أو المواقع. سينشئ ويندوز إدخالات DNS جديدة تلقائياً عند الحاجة.",
                                 "Clears the saved DNS information on your computer. This can help resolve some website or connection problems. Windows will automatically create new DNS entries when needed."),
        ["OpDesc_DISK_CLEANUP"] = ("يزيل الملفات غير الضرورية من قرص التخزين. يساعد في تحرير مساحة عبر تنظيف ملفات ويندوز الشائعة. مفيد عندما تكون مساحة التخزين قاربت على الامتلاء.",
                                    "Removes unnecessary files from your storage drive. It can help free up disk space by cleaning common Windows files. Useful when your storage is getting full."),
        ["OpDesc_OPTIMIZE_DRIVES"] = ("يساعد في تحسين أداء أقراص التخزين لديك. يستخدم ويندوز طريقة تحسين مختلفة حسب نوع القرص. تتم العملية تلقائياً بواسطة ويندوز.",
                                       "Helps optimize your storage drives for better performance. Windows uses different optimization methods depending on the drive type. The process is handled automatically by Windows."),
        ["OpDesc_CLEAN_WER"] = ("يزيل تقارير الأخطاء وملفات التشخيص القديمة. تتراكم هذه الملفات مع الوقت وتشغل مساحة تخزين. تنظيفها لا يؤثر على استخدامك الطبيعي لويندوز.",
                                 "Removes old Windows error reports and diagnostic files. These files can accumulate over time and use storage space. Cleaning them does not affect your normal Windows usage."),
        ["OpDesc_CLEAN_CRASH_DUMPS"] = ("يزيل ملفات تفريغ الأعطال القديمة الناتجة عن أعطال النظام أو البرامج. يمكن أن تصبح هذه الملفات كبيرة الحجم مع الوقت. تنظيفها يحرر مساحة تخزين.",
                                          "Removes old crash dump files created after system or application crashes. These files can become large over time. Cleaning them can free up storage space."),
        ["OpDesc_CLEAN_THUMBNAIL_CACHE"] = ("يزيل الصور المصغّرة المخزّنة التي ينشئها مستكشف ويندوز. يعيد ويندوز بناءها تلقائياً عند الحاجة. مفيد عند ظهور معاينات مصغّرة قديمة أو غير صحيحة.",
                                              "Removes cached thumbnail images created by Windows Explorer. Windows automatically rebuilds the thumbnails when needed. Useful when thumbnail previews are outdated or not displaying correctly."),
        ["OpDesc_CLEAN_DELIVERY_OPTIMIZATION"] = ("يزيل الملفات المخزّنة المستخدمة في خدمة توصيل التحديثات. يمكن أن تشغل هذه الملفات مساحة تخزين مع الوقت. سينشئ ويندوز الذاكرة المطلوبة مجدداً عند الحاجة.",
                                                    "Removes cached files used by Windows Delivery Optimization. These files can take up storage space over time. Windows will recreate the required cache when needed."),

        ["BtnCleanShaderCache"] = ("تنظيف ذاكرة DirectX المؤقتة", "Clean DirectX Shader Cache"),
        ["ShaderCacheWarningTitle"] = ("تنظيف DirectX Shader Cache", "Clean DirectX Shader Cache"),
        ["ShaderCacheWarningMessage"] = ("سيؤدي تنظيف DirectX Shader Cache إلى حذف المظللات (Shaders) المخزّنة مؤقتاً.\n\nقد تستغرق الألعاب وبعض التطبيقات وقتاً أطول قليلاً عند أول تشغيل بعد ذلك بينما يعيد ويندوز بناء ذاكرة التخزين المؤقت. هذا أمر طبيعي تماماً.",
                                          "Cleaning the DirectX Shader Cache will remove cached shaders.\n\nGames and some applications may take slightly longer to launch the first time afterwards while Windows rebuilds the shader cache. This is completely normal."),
        ["ContinueBtn"] = ("متابعة", "Continue"),
        ["BtnCancel"] = ("إلغاء", "Cancel"),
        ["BtnClearLog"] = ("مسح السجل", "Clear Log"),
        ["BtnSaveReport"] = ("حفظ التقرير", "Save Report"),
        ["BtnSettings"] = ("الإعدادات", "Settings"),

        ["LogTitle"] = ("سجل العمليات", "Operations Log"),
        ["ProgressLabel"] = ("التقدم", "Progress"),
        ["ConfirmRunAllTitle"] = ("تأكيد بدء الصيانة", "Confirm Maintenance Start"),
        ["ConfirmRunAllMessage"] = ("سيتم الآن تشغيل جميع عمليات الصيانة بالترتيب، وقد يستغرق ذلك وقتاً طويلاً (خاصة فحص DISM/SFC). سيتم أيضاً محاولة إنشاء نقطة استعادة قبل البدء. هل تريد المتابعة؟",
                                     "All maintenance operations will run in sequence, which may take a long time (especially DISM/SFC). A system restore point will also be attempted before starting. Do you want to continue?"),
        ["RunAllDlgTitle"] = ("تشغيل جميع عمليات الصيانة؟", "Run All Maintenance?"),
        ["RunAllDlgLine1"] = ("سيقوم LUDEEP بتشغيل جميع مهام الصيانة والإصلاح المحددة.",
                               "LUDEEP will run all selected maintenance and repair tasks."),
        ["RunAllDlgLine2"] = ("قد تستغرق هذه العملية حتى 30 دقيقة على بعض الأجهزة، وذلك حسب أداء النظام والإصلاحات المطلوبة.",
                               "This process may take up to 30 minutes on some devices, depending on system performance and the repairs required."),
        ["RunAllDlgLine3"] = ("يرجى إبقاء LUDEEP مفتوحاً حتى تكتمل العملية.",
                               "Please keep LUDEEP open until the process is complete."),
        ["AboutWebsiteLabel"] = ("الموقع الإلكتروني", "Website"),
        ["AboutSupportLabel"] = ("الدعم الفني", "Support"),

        ["CreatingRestorePoint"] = ("جارٍ إنشاء نقطة استعادة للنظام...", "Creating a system restore point..."),
        ["RestorePointCreated"] = ("تم إنشاء نقطة الاستعادة بنجاح.", "Restore point created successfully."),
        ["RestorePointFailed"] = ("تعذر إنشاء نقطة الاستعادة، سيتم المتابعة بدونها.", "Could not create a restore point, continuing without it."),
        ["OperationStarting"] = ("بدء: {0}", "Starting: {0}"),
        ["OperationCompleted"] = ("اكتمل: {0} (المدة: {1})", "Completed: {0} (Duration: {1})"),
        ["OperationFailed"] = ("فشل: {0} - {1}", "Failed: {0} - {1}"),
        ["OperationCancelledMsg"] = ("تم إلغاء: {0}", "Cancelled: {0}"),
        ["CleanTempResult"] = ("تم حذف {0} ملف، تعذر حذف {1} ملف (قيد الاستخدام).", "Deleted {0} files, could not delete {1} files (in use)."),
        ["ReportSaved"] = ("تم حفظ التقرير في: {0}", "Report saved to: {0}"),
        ["ReportSaveFailed"] = ("تعذر حفظ التقرير: {0}", "Could not save report: {0}"),
        ["SettingsTitle"] = ("الإعدادات", "Settings"),
        ["SettingsLanguage"] = ("اللغة", "Language"),
        ["SettingsTheme"] = ("المظهر", "Theme"),
        ["ThemeDark"] = ("داكن", "Dark"),
        ["ThemeLight"] = ("فاتح", "Light"),
        ["SettingsAccentColor"] = ("اللون المميز", "Accent Color"),
        ["AccentColorPurple"] = ("بنفسجي", "Purple"),
        ["AccentColorPink"] = ("وردي", "Pink"),
        ["AccentColorDarkBlue"] = ("أزرق داكن", "Dark Blue"),
        ["AccentColorDarkRed"] = ("أحمر داكن", "Dark Red"),
        ["AccentColorGreen"] = ("أخضر", "Green"),
        ["AccentColorYellow"] = ("أصفر", "Yellow"),
        ["AccentColorCyan"] = ("سماوي", "Cyan"),
        ["SettingsHomeActions"] = ("تفضيلات الشاشة الرئيسية", "Home Actions"),
        ["ThemeRestartMessage"] = ("سيتم تطبيق المظهر الجديد بعد إعادة تشغيل البرنامج. هل تريد إعادة التشغيل الآن؟",
                                   "The new appearance will apply after restarting the app. Restart now?"),
        ["SettingsClose"] = ("إغلاق", "Close"),
        ["Yes"] = ("نعم", "Yes"),
        ["No"] = ("لا", "No"),
        ["Cancel"] = ("إلغاء", "Cancel"),

        ["ActivationTitle"] = ("تفعيل البرنامج", "Activate Software"),
        ["ActivationSubtitle"] = ("يجب إدخال كود تفعيل صحيح لاستخدام البرنامج على هذا الجهاز.",
                                  "A valid activation key is required to use this software on this device."),
        ["ActivationDeviceId"] = ("معرّف الجهاز (Device ID)", "Device ID"),
        ["ActivationCopy"] = ("نسخ", "Copy"),
        ["ActivationKeyLabel"] = ("كود التفعيل", "Activation Key"),
        ["ActivationActivateBtn"] = ("تفعيل", "Activate"),
        ["ActivationExitBtn"] = ("خروج", "Exit"),
        ["ActivationErrorInvalid"] = ("كود التفعيل غير صحيح.", "The activation key is invalid."),
        ["ActivationErrorUsed"] = ("هذا الكود مُستخدم بالفعل على جهاز آخر.", "This key has already been used on another device."),
        ["ActivationConnecting"] = ("جارٍ الاتصال بالخادم...", "Connecting..."),
        ["ActivationErrorBlocked"] = ("هذا الكود محظور.", "This activation key has been blocked."),
        ["ActivationErrorDisabled"] = ("هذا الكود معطّل حالياً.", "This activation key is currently disabled."),
        ["ActivationErrorNotFound"] = ("هذا الكود غير موجود.", "This activation key was not found."),
        ["ActivationErrorNetwork"] = ("تعذّر الاتصال بخادم التفعيل. تحقق من اتصال الإنترنت وحاول مجدداً.",
                                      "Could not reach the activation server. Check your internet connection and try again."),
        ["ActivationErrorNotConfigured"] = ("لم يتم إعداد خادم التفعيل بعد.", "The activation server has not been configured yet."),
        ["ActivationConnecting"] = ("جارٍ الاتصال بالخادم...", "Connecting to server..."),
        ["ActivationErrorBlocked"] = ("هذا الكود محظور.", "This activation key has been blocked."),
        ["ActivationErrorDisabled"] = ("هذا الكود معطّل حالياً.", "This activation key is currently disabled."),
        ["ActivationErrorNotFound"] = ("لم يتم العثور على هذا الكود.", "This activation key was not found."),
        ["ActivationErrorNetwork"] = ("تعذّر الاتصال بخادم التفعيل. تحقق من اتصالك بالإنترنت وحاول مجدداً.",
                                      "Could not reach the activation server. Check your internet connection and try again."),
        ["ActivationErrorNotConfigured"] = ("لم يتم إعداد خادم التفعيل بعد في هذه النسخة من البرنامج.", "This build has no activation server configured yet."),
        ["ActivationErrorHardwareMismatch"] = ("لم يعد هذا الترخيص مرتبطاً بهذا الجهاز. الرجاء التفعيل من جديد.",
                                                "This license is no longer linked to this device. Please activate again."),
        ["ActivationErrorOfflineGraceExpired"] = ("يجب الاتصال بالإنترنت للتحقق من الترخيص - تعذّر التحقق لفترة طويلة جداً.",
                                                   "An internet connection is required to verify your license - it could not be verified for too long."),

        // Navigation / new product pages
        ["NavMaintenance"] = ("الصيانة", "Maintenance"),
        ["NavDeviceInfo"] = ("معلومات الجهاز", "Device Information"),
        ["BtnAbout"] = ("حول البرنامج", "About"),
        ["AboutWindowTitle"] = ("حول البرنامج", "About"),
        ["AboutAppInfoSection"] = ("معلومات التطبيق", "Application Information"),
        ["AboutProgramName"] = ("اسم البرنامج", "Program Name"),
        ["AboutCurrentVersionLabel"] = ("الإصدار الحالي", "Current Version"),
        ["AboutDeveloperLabel"] = ("المطوّر", "Developer"),
        ["AboutProgramUpdatesSection"] = ("تحديثات البرنامج", "Program Updates"),
        ["AboutDownloadUpdate"] = ("تنزيل التحديث", "Download Update"),
        ["AboutCloseBtn"] = ("إغلاق", "Close"),

        ["DeviceInfoTitle"] = ("معلومات الجهاز", "Device Information"),
        ["DeviceInfoRefresh"] = ("تحديث", "Refresh"),
        ["DeviceInfoHardware"] = ("معلومات الجهاز الأساسية", "Hardware Information"),
        ["DeviceInfoDeviceName"] = ("اسم الجهاز", "Device Name"),
        ["DeviceInfoWinVersion"] = ("إصدار Windows", "Windows Version"),
        ["DeviceInfoWinEdition"] = ("نسخة النظام", "Windows Edition"),
        ["DeviceInfoBuild"] = ("رقم البناء", "Build Number"),
        ["DeviceInfoSystemType"] = ("نوع النظام", "System Type"),
        ["DeviceInfoCpu"] = ("المعالج (CPU)", "Processor (CPU)"),
        ["DeviceInfoCores"] = ("الأنوية", "Cores"),
        ["DeviceInfoThreads"] = ("الخيوط (Threads)", "Threads"),
        ["DeviceInfoSpeed"] = ("السرعة", "Clock Speed"),
        ["DeviceInfoGpu"] = ("كرت الشاشة (GPU)", "Graphics (GPU)"),
        ["DeviceInfoVram"] = ("ذاكرة الفيديو", "VRAM"),
        ["DeviceInfoVramUsed"] = ("الذاكرة المستخدمة", "Used Memory"),
        ["DeviceInfoVramActual"] = ("الذاكرة الفعلية", "Actual Memory"),
        ["DeviceInfoVramUsed"] = ("الذاكرة المستخدمة", "Used VRAM"),
        ["DeviceInfoVramActual"] = ("الذاكرة الفعلية", "Actual VRAM"),
        ["DeviceInfoGpuType"] = ("النوع", "Type"),
        ["DeviceInfoRam"] = ("الذاكرة (RAM)", "Memory (RAM)"),
        ["DeviceInfoRamTotal"] = ("الإجمالي", "Total"),
        ["DeviceInfoInstalledRam"] = ("ذاكرة الوصول العشوائي المثبتة", "Installed RAM"),
        ["DeviceInfoRamUsed"] = ("المستخدم", "Used"),
        ["DeviceInfoRamFree"] = ("المتبقي", "Free"),
        ["DeviceInfoRamModules"] = ("عدد الشرائح", "Modules"),
        ["DeviceInfoMotherboard"] = ("اللوحة الأم", "Motherboard"),
        ["DeviceInfoManufacturer"] = ("الشركة المصنعة", "Manufacturer"),
        ["DeviceInfoModel"] = ("الموديل", "Model"),
        ["DeviceInfoStorage"] = ("التخزين", "Storage"),
        ["DeviceInfoUsed"] = ("Used", "Used"),
        ["DeviceInfoFree"] = ("Free", "Free"),
        ["DeviceInfoTotal"] = ("Total", "Total"),

        ["UpdateCheckTitle"] = ("فحص التحديثات", "Update Check"),
        ["UpdateCheckSubtitle"] = ("فحص فقط — لا يتم تنزيل أو تثبيت أي شيء تلقائياً",
                                   "Scan only — nothing is downloaded or installed automatically"),
        ["UpdateCheckButton"] = ("فحص التحديثات", "Check for Updates"),
        ["UpdateCheckScanning"] = ("جارٍ الفحص...", "Scanning..."),
        ["UpdateCheckOverallExcellent"] = ("ممتاز", "Excellent"),
        ["UpdateCheckOverallAvailable"] = ("تحديثات متوفرة", "Updates Available"),
        ["UpdateCheckOverallAttention"] = ("يتطلب انتباه", "Attention Required"),
        ["UpdateCheckItemsNeedUpdate"] = ("عنصر يحتاج تحديث", "item(s) need updating"),
        ["UpdateCheckWindowsUpdate"] = ("تحديثات Windows", "Windows Updates"),
        ["UpdateCheckUpToDate"] = ("النظام محدّث بالكامل", "System is fully up to date"),
        ["UpdateCheckAvailableCount"] = ("عدد التحديثات المتوفرة", "Available updates"),
        ["UpdateCheckCheckFailed"] = ("تعذّر فحص Windows Update على هذا الجهاز", "Could not check Windows Update on this device"),
        ["UpdateCheckGraphicsDriver"] = ("تعريف كرت الشاشة", "Graphics Driver"),
        ["UpdateCheckHardwareDrivers"] = ("تعريفات الجهاز", "Hardware Drivers"),
        ["UpdateCheckFirmware"] = ("Firmware / BIOS", "Firmware / BIOS"),
        ["UpdateCheckInstalledVersion"] = ("الإصدار المثبت", "Installed Version"),
        ["UpdateCheckLatestVersion"] = ("آخر إصدار متوفر", "Latest Available Version"),
        ["UpdateCheckGraphicsDriverUpdateBanner"] = ("⚠\uFE0F يتوفّر تحديث لتعريف كرت الشاشة", "⚠\uFE0F Graphics Driver Update Available"),
        ["UpdateCheckStatusUpToDate"] = ("محدّث", "Up to Date"),
        ["UpdateCheckStatusAvailable"] = ("يوجد تحديث", "Update Available"),
        ["UpdateCheckStatusUnknown"] = ("غير معروف", "Unknown"),
        ["UpdateCheckReleaseDate"] = ("تاريخ الإصدار", "Release Date"),
        ["UpdateCheckManufacturer"] = ("الشركة المصنعة", "Manufacturer"),

        ["SettingsAppUpdates"] = ("تحديثات البرنامج", "Application Updates"),
        ["AppUpdateCurrentVersion"] = ("الإصدار الحالي", "Current Version"),
        ["AppUpdateLatestVersion"] = ("آخر إصدار متوفر", "Latest Version"),
        ["AppUpdateLastChecked"] = ("آخر فحص", "Last Checked"),
        ["AppUpdateNeverChecked"] = ("لم يتم الفحص بعد", "Never checked"),
        ["AppUpdateCheckButton"] = ("التحقق من التحديثات", "Check for Updates"),
        ["AppUpdateChecking"] = ("جارٍ التحقق...", "Checking..."),
        ["AppUpdateUpToDate"] = ("لديك أحدث إصدار", "You have the latest version"),
        ["AppUpdateAvailable"] = ("يتوفر إصدار أحدث", "A newer version is available"),
        ["AppUpdateCheckFailed"] = ("تعذّر التحقق من التحديثات. تحقق من اتصالك بالإنترنت.",
                                     "Could not check for updates. Check your internet connection."),
        ["AppUpdateNotConfigured"] = ("لم يتم إعداد خادم التحديثات بعد.",
                                       "No update server configured yet."),
    };

    /// <summary>
    /// Shared instance that XAML and code both bind to; because the constructor is private, every
    /// caller sees the same language state and the same PropertyChanged event.
    /// </summary>
    public static LocalizationService Instance { get; } = new();

    /// <summary>
    /// Holds "ar" or "en"; it starts as "ar", so the UI shows Arabic until SetLanguage runs, and
    /// SetLanguage never stores any other value.
    /// </summary>
    private string _currentLanguage = "ar";
    /// <summary>
    /// Read-only view of the language code; it has no notification of its own and is refreshed in
    /// bindings by the empty-name PropertyChanged that SetLanguage raises.
    /// </summary>
    public string CurrentLanguage => _currentLanguage;

    /// <summary>
    /// Derived on every read from the language code: "ar" gives RightToLeft, and any other value,
    /// which in practice is "en", gives LeftToRight. Bind a window's or element's FlowDirection to
    /// it so Arabic text lays out from the right.
    /// </summary>
    public FlowDirection FlowDirection =>
        _currentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// WPF's binding engine subscribes here through INotifyPropertyChanged; handlers run
    /// synchronously on whatever thread calls SetLanguage.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Private so no second instance can exist with its own language code and its own event that
    /// bindings would miss.
    /// </summary>
    private LocalizationService() { }

    /// <summary>
    /// Binding path target, for example Text="{Binding [BtnSfc], Source=...Instance}"; WPF
    /// refreshes such bindings when it receives a change notification named "Item[]".
    /// </summary>
    public string this[string key]
    {
        get
        {
            // An unknown key is returned unchanged instead of throwing, so a mistyped or missing
            // key shows up on screen as its own name, e.g. "BtnFoo". This keeps the window usable
            // while making the gap visible.
            if (!Texts.TryGetValue(key, out var pair))
                return key;
            // Chooses the half of the pair by comparing the code to "ar" exactly; with "en" the
            // English string is returned. Each lookup reads the current code, so text fetched
            // before a language switch keeps the old language until it is read again.
            return _currentLanguage == "ar" ? pair.Ar : pair.En;
        }
    }

    /// <summary>
    /// Formatted lookup for templates. For example, in English Get("OperationCompleted", "SFC
    /// Scan", "00:05:12") gives "Completed: SFC Scan (Duration: 00:05:12)". With no extra arguments
    /// the text comes back exactly as stored, braces included.
    /// </summary>
    public string Get(string key, params object[] args)
    {
        // Goes through the indexer so language selection and the unknown-key fallback behave
        // exactly as in bindings.
        var text = this[key];
        // string.Format runs only when arguments are supplied. It throws FormatException if the
        // text has a placeholder index higher than the number of arguments given, e.g. "{1}" with
        // one argument. Extra arguments are ignored.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>
    /// Switches the language for the whole application. It always raises notifications, even when
    /// the code is unchanged. It is the only path that changes _currentLanguage.
    /// </summary>
    public void SetLanguage(string languageCode)
    {
        // Any code other than exactly "ar" or "en" falls back to Arabic, so "EN", "en-US" or an
        // empty string all select Arabic and the stored value stays within the two codes the table
        // supports.
        if (languageCode != "ar" && languageCode != "en")
            languageCode = "ar";

        // The field is updated before any event is raised, so handlers that read CurrentLanguage,
        // FlowDirection or the indexer already see the new language.
        _currentLanguage = languageCode;
        // An empty property name tells WPF that every property of this object may have changed,
        // which refreshes bindings to CurrentLanguage and any other plain property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        // "Item[]" is the name WPF uses for indexer bindings such as [BtnSfc]; this notification
        // makes every indexer-bound text re-read its string in the new language.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // FlowDirection gets its own notification so layout direction flips together with the
        // text, e.g. from right-to-left to left-to-right when switching from "ar" to "en".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
    }
}
