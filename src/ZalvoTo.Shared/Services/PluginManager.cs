/*
 * Collects the node, generator and skill plugins supplied at construction and answers lookups over
 * them. Node plugins are indexed by their supported content type for GetPlugin, while toolbar and
 * sidebar items are gathered from the full plugin list and sorted by priority. Skill plugins are
 * wrapped in a SkillRegistry, which serves manifest listings and id lookups.
 * InitializeAllPluginsAsync initializes every node plugin and then every registered skill, at most
 * once per instance, guarded by a semaphore.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Skills;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// 플러그인 매니저 - 컨텐츠 타입별 플러그인 관리
    /// DI로 주입된 플러그인들을 컨텐츠 타입별로 매핑
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// Keyed by SupportedContentType, so only one plugin per content type is reachable through
        /// GetPlugin.
        /// </summary>
        private readonly Dictionary<string, INodePlugin> _plugins = new();
        private readonly IEnumerable<INodePlugin> _allPlugins;
        private readonly IEnumerable<IGeneratorPlugin>? _generatorPlugins;
        private readonly SkillRegistry _skillRegistry;
        private readonly SemaphoreSlim _initializeLock = new(1, 1);
        private bool _pluginsInitialized;

        public PluginManager(
            IEnumerable<INodePlugin> plugins,
            IEnumerable<IGeneratorPlugin>? generatorPlugins = null,
            IEnumerable<ISkillPlugin>? skillPlugins = null)
        {
            // The full list keeps every plugin, including ones whose content type is shadowed in
            // _plugins, so toolbar, sidebar and initialization still reach them.
            _allPlugins = plugins.ToList();
            _generatorPlugins = generatorPlugins?.ToList();
            // A null skill sequence becomes an empty registry, so the skill methods below still
            // work without skill plugins.
            _skillRegistry = new SkillRegistry(skillPlugins ?? Enumerable.Empty<ISkillPlugin>());
            foreach (var plugin in plugins)
            {
                // Indexer assignment instead of Add: with duplicate content types the later plugin
                // replaces the earlier one instead of throwing.
                _plugins[plugin.SupportedContentType] = plugin;
            }
        }

        /// <summary>
        /// 컨텐츠 타입으로 플러그인 조회
        /// </summary>
        public INodePlugin? GetPlugin(string contentType)
        {
            return _plugins.TryGetValue(contentType, out var plugin) ? plugin : null;
        }

        /// <summary>
        /// 지원하는 모든 컨텐츠 타입 목록
        /// </summary>
        public IEnumerable<string> GetSupportedTypes()
        {
            return _plugins.Keys;
        }

        /// <summary>
        /// 모든 플러그인의 툴바 아이템 수집 (Priority 순 정렬)
        /// </summary>
        public IEnumerable<PluginToolbarItem> GetToolbarItems()
        {
            // Plugins returning null are dropped; OrderBy is stable, so items with equal Priority
            // keep registration order. The query is lazy and re-asks every plugin on each
            // enumeration.
            return _allPlugins
                .Select(p => p.GetToolbarItem())
                .Where(item => item != null)
                .Cast<PluginToolbarItem>()
                .OrderBy(item => item.Priority);
        }

        public IEnumerable<PluginSidebarItem> GetSidebarItems()
        {
            return _allPlugins
                .Select(p => p.GetSidebarItem())
                .Where(item => item != null)
                .Cast<PluginSidebarItem>()
                .OrderBy(item => item.Priority);
        }

        /// <summary>
        /// AI 생성 가능 목록을 IGeneratorPlugin 인터페이스로 노출
        /// </summary>
        public IEnumerable<IGeneratorPlugin> GetGeneratorPlugins()
        {
            return _generatorPlugins ?? Enumerable.Empty<IGeneratorPlugin>();
        }

        public IEnumerable<SkillManifest> GetSkillManifests()
        {
            return _skillRegistry.ListManifests();
        }

        public ISkillPlugin? GetSkillPlugin(string skillId)
        {
            return _skillRegistry.Get(skillId);
        }

        public SkillRegistry GetSkillRegistry()
        {
            return _skillRegistry;
        }

        public async Task InitializeAllPluginsAsync()
        {
            // Fast path without the lock once initialization has completed; the check is repeated
            // inside the lock because another caller may finish first while this one waits.
            if (_pluginsInitialized)
                return;

            await _initializeLock.WaitAsync();
            try
            {
                if (_pluginsInitialized)
                    return;

                foreach (var plugin in _allPlugins)
                {
                    await plugin.InitializeAsync();
                }

                // Skills start only after all node plugins; each manifest id is resolved back
                // through the registry and ids with no plugin are skipped.
                foreach (var skill in _skillRegistry
                    .ListManifests()
                    .Select(manifest => _skillRegistry.Get(manifest.Id))
                    .Where(skill => skill != null)
                    .Cast<ISkillPlugin>())
                {
                    await skill.InitializeAsync();
                }

                // Set only after every InitializeAsync succeeds; if one throws, the flag stays
                // false and the next call starts over from the first plugin.
                _pluginsInitialized = true;
            }
            finally
            {
                _initializeLock.Release();
            }
        }
    }
}
