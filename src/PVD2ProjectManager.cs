using ObjectFrameDBNet;
using PVD2Model.SimpleDom;
using PVD2Model.Util;

namespace PVD2Model
{
}
