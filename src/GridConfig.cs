/*
 * Binds the plugin's one setting: an on/off switch in the GridPlanting section that defaults to
 * on. The placement patch and Observe check it before acting.
 */
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;

namespace FinallyGridPlanting
{
    public sealed class GridConfig:ConfigBase<GridConfig>
    {
        public override ConfigEntry<bool> Enabled{get;}
        public GridConfig(ConfigFile cfg,Logger logger):base(cfg,logger)
        {
            Enabled=cfg.Bind("GridPlanting","Enabled",true,"Fill valid spots around newly planted ground crops, up to a 3x3 grid. Consume one seed per extra plant. Trees, vines and grass are unchanged.");
        }
    }
}
