/*
 * Discovery controller whose begin and end discovery hooks do nothing; Clone builds its copy
 * through the base copy constructor.
 */
using Infinias.EAC.RuleAction.Discovery;

namespace Calbevia.XProtect
{
	internal sealed class DiscoveryController : ControllerBase<DiscoveryController>
	{
		public DiscoveryController()
		{
		}

		public DiscoveryController(DiscoveryController controller)
			: base(controller)
		{
		}

		public override object Clone()
		{
			return new DiscoveryController(this);
		}

		public override void BeginDiscoverDevice()
		{
		}

		public override void EndDiscoverDevice()
		{
		}
	}
}
