using System;
using System.Linq;
using PVD2Model;
using Xunit;

namespace PVD2Model.Tests
{
	public class AppTests
	{
		[Fact]
		public void OpeningACaptureMakesAProjectWithOneClip()
		{
			using (var host = new Host())
			{
				var app = host.Open("scene.ofdb");
				Assert.Single(app.Projects);
				Assert.Equal("Clip 01", app.Clips.Single().Name);
				Assert.Equal(4, app.DB.FrameCount);
			}
		}
	}
}
