using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    /// <summary>
    /// With buffering, one decoded image is kept for the setter's lifetime. Without it, the file is
    /// reloaded on every Excute and released once the stage shows something else.
    /// </summary>
    public class BackgroundSetter_Image : IBackgroundSetter
    {
        public string BackgroundTypeName => "Image";

        private string imagePath;
        private Image image;
        private bool needBuffer;
        private ImageLayout imageLayout;

        #region 引數項
		private MuseLiveProject_v2_0 project;
        #endregion

        #region Factory

        public IBackgroundSetter Factory_Make()
        {
            return new BackgroundSetter_Image();
        }

		#endregion

		public void Initialise(MuseLiveProject_v2_0 project, string args)
        {
			this.project = project;

			// The expected form is path, ImageLayout name, bool. A path containing a comma splits
			// into more than three parts and is rejected.
			string[] parts = args.Split(',');

			if (parts.Length != 3)
			{
				throw new Exception("Here must be 3 and only 3 numbers to be image path, green, and blue value for key Backgorund.");
			}

            this.imagePath = parts[0];

            try
            {
                this.imageLayout = (ImageLayout)Enum.Parse(typeof(ImageLayout), parts[1]);
            }
            catch (ArgumentException e)
            {
                throw new Exception("The value image for key Backgorund is not right.", e);
            }

            //Background.(Image)buffer = false
            try
            {
                this.needBuffer = bool.Parse(parts[2]);
            }
            catch (FormatException e)
            {
                throw new Exception("The value buffer for key Backgorund is not right.", e);
            }

            Image temp = null;
            try
            {
                // Loading at initialization checks that the file decodes, so an unsupported image
                // fails at project load rather than during the show.
                temp = Image.FromFile(imagePath);
            }
            catch (OutOfMemoryException e)
            {
                throw new Exception($"The file \"{imagePath}\" which value image path for key Backgorund pointed doesn't supported, or out of memory.", e);
            }
            if (needBuffer == true)
            {
                image = temp;
            }
            else
            {
                // Without buffering, the test load is released, and Excute loads the file again.
                temp.Dispose();
            }
        }

		public void Excute()
		{
            Image previousImage = image;
            if(needBuffer == false)
            {
                // Each unbuffered Excute decodes a fresh image that BackgorundChanged, or this
                // setter's next run, later releases.
                image = Image.FromFile(imagePath);
            }
			project.Stage.panel_Stage.BackgroundImage = image;
            project.Stage.panel_Stage.BackgroundImageLayout = imageLayout;

            // This lets the previously active setter be told that the background changed.
            BackgroundSetterManager.RecordChangeBackground(project, this);
            // Told of its own change, this setter sees its new load on the stage, so the load that
            // a repeat run replaced is released here.
            if (needBuffer == false)
                previousImage?.Dispose();
        }

        public void BackgorundChanged()
        {
            // Once disposed, a buffered image too is released when the stage stops showing it.
            if(needBuffer == false || disposed)
            {
                //如果沒有緩衝，且介面已不再使用 image，則釋放 image。
                if(project.Stage.panel_Stage.BackgroundImage != image)
                {
                    image.Dispose();
                }
            }
        }

        #region IDisposable 成員

        private bool disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Runs for buffered images and for the last unbuffered load alike. An image
                    // that the stage still shows is left to BackgorundChanged.
                    if (image != null && project.Stage.panel_Stage.BackgroundImage != image)
                    {
                        image.Dispose();
                    }
                }
                disposed = true;
            }
        }

        ~BackgroundSetter_Image()
        {
            Dispose(false);
        }
        #endregion
    }
}
